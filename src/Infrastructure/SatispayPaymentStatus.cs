/*
 * Carries whether a Satispay payment was accepted and its order's GUID.
 */
using System;

namespace Nop.Plugin.Payments.Satispay.Infrastructure
{
    public class SatispayPaymentStatus
    {
        public bool Paid { get; set; }
        public Guid OrderGuid { get; set; }
    }
}
