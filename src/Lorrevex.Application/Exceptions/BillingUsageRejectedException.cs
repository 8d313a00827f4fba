/*
 * Carries the rejection reason as an InvalidOperationException message.
 */
namespace Lorrevex.Application.Exceptions;

public sealed class BillingUsageRejectedException(string reason) : InvalidOperationException(reason);
