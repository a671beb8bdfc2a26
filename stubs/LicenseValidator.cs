// Stands in for the licence server and the unlocking-code check, which cannot be had here.
// No unlocking code exists on this machine and no licence server answers, so it always refuses:
// CheckForBraleLioUnlockingCode finds no code (0) and CheckIsActiveSN reports no connection.
using System;
using log4net;

namespace LicenseValidator
{
    public enum IsActiveStatCodes
    {
        ACTIVE_SN_VALID,
        Error_NoInternetConnection
    }

    public static class Utilities
    {
        public static long GetNowAsMinutes()
        {
            return DateTime.Now.Ticks / TimeSpan.TicksPerMinute;
        }

        public static string GetIsActiveStatString(IsActiveStatCodes code)
        {
            return code.ToString();
        }
    }

    public class UnlockingCodeProtection
    {
        private readonly ILog log;
        private long expireTimeMinutes;
        public long checked_expireMinutes;

        public UnlockingCodeProtection(ILog log)
        {
            this.log = log;
        }

        public int CheckForBraleLioUnlockingCode()
        {
            log.Warn("CheckForBraleLioUnlockingCode: no unlocking code found");
            return 0;
        }

        public IsActiveStatCodes CheckIsActiveSN()
        {
            log.Warn("CheckIsActiveSN: no licence server reachable");
            return IsActiveStatCodes.Error_NoInternetConnection;
        }

        public void StoreExpireTime(long minutes)
        {
            expireTimeMinutes = minutes;
            MinutesUntilExpire();
        }

        public long MinutesUntilExpire()
        {
            checked_expireMinutes = expireTimeMinutes - Utilities.GetNowAsMinutes();
            return checked_expireMinutes;
        }
    }
}
