/*
 * Why a Pro subscription ended, as the licence server names it. Unknown is the default first value
 * and stands for no reason given; LicensePopups offers the Renew card only for Unknown, Ended and
 * PaymentFailed.
 */
namespace Services.Utils
{
    public enum ProEndReason { Unknown, Ended, PaymentFailed, Refunded }
}
