/*
 * Starts the Windows Forms application and gates it behind license checks. It reads an optional
 * port number and file path from the command line, shows a splash box while logging is configured,
 * and first requires a registration key, exiting if there is none. It then asks for the online
 * activation status. A valid serial stores a new expiry time; having no internet connection falls
 * back to the minutes left before the stored expiry; any other status logs a warning and exits.
 * Only a run that passes these checks opens the main form, which is given the logger and the file
 * path.
 */
using System;
using System.Windows.Forms;
using log4net;


namespace BraleLio
{
    static class Program
    {
        /// <summary>
        /// The logger is created once in the static constructor and shared with the license
        /// validator and the main form.
        /// </summary>
        private static readonly ILog Log;

        static Program()
        {
            Log = LogManager.GetLogger(typeof(Program));
        }


        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // These defaults stay in effect when fewer than two arguments are given.
            var comport = -1;
            string filepath = null;

            if(args.Length>=2){
                // The first character of the first argument is dropped before parsing, so "x3"
                // gives 3. If parsing fails, TryParse sets comport to 0.
                var s = args[0].Substring(1);
                Int32.TryParse(s, out comport);
                filepath = args[1];
            }

            var aboutBox = new AboutBox1();
            aboutBox.Show();
            // This pumps pending messages so the splash box can paint before the blocking
            // configuration and license work that follows.
            Application.DoEvents();

            log4net.Config.XmlConfigurator.Configure(new System.IO.FileInfo("BraleLio.log.config"));
            log4net.Config.BasicConfigurator.Configure();

            var licenseValidator = new LicenseValidator.UnlockingCodeProtection(Log);
            var hasBraleLioKey = licenseValidator.CheckForBraleLioUnlockingCode();
            // A result of zero means no registration key was found.
            if (hasBraleLioKey == 0)
            {
                aboutBox.Close();
                MessageBox.Show(
                    "You do not have a valid Show Director Control Registration code.  Please contact sales@vendor.example to purchase a new code.",
                    "Registration failed");
                Application.Exit();
                return;
            }


            // This works out to 60 × 24 × 14 = 20160 minutes.
            var TrialOrGVDT_ExpireMinutes = (long) 60 * 24*14;  //14 days of control

            // First check for registering activation online.  If offline, we can use the trial
            var isActiveResult = licenseValidator.CheckIsActiveSN();
            if (isActiveResult == LicenseValidator.IsActiveStatCodes.ACTIVE_SN_VALID)
            {
                // The stored expiry is the current time in minutes plus 20160. The message below
                // appears only when the validator's checked_expireMinutes is below 20160, and it
                // reports the full 20160.
                licenseValidator.StoreExpireTime(LicenseValidator.Utilities.GetNowAsMinutes() + TrialOrGVDT_ExpireMinutes);
                if (licenseValidator.checked_expireMinutes < TrialOrGVDT_ExpireMinutes)
                {
                    aboutBox.Close();
                    MessageBox.Show("You have " + TrialOrGVDT_ExpireMinutes.ToString() +
                                    " minutes before your time expires. Go to http://www.vendor.example/BuyTimeHelp.asp to purchase more time.");
                }
            }
            else if(isActiveResult == LicenseValidator.IsActiveStatCodes.Error_NoInternetConnection)
            {
                // When offline, the program relies on the previously stored expiry. Zero or fewer
                // minutes left ends the program, fewer than 20160 shows a warning but continues,
                // and anything more continues silently.
                var minutesLeft = licenseValidator.MinutesUntilExpire();
                if (minutesLeft <= 0)
                {
                    aboutBox.Close();
                    MessageBox.Show("You need to connect to the internet to validate your registration. An Active Online Serial Number is required. Contact http://www.vendor.example/ActivationHelp.asp for more details.  Program will exit...");
                    Application.Exit();
                    return;
                }
                if (minutesLeft < TrialOrGVDT_ExpireMinutes)
                {
                    aboutBox.Close();
                    MessageBox.Show("You have " + minutesLeft +
                                     " minutes to connect to the internet to validate your registration. An Active Serial Number is required. Contact http://www.vendor.example/ActivationHelp.asp for more details.");
                }
            }
            else if (isActiveResult != LicenseValidator.IsActiveStatCodes.ACTIVE_SN_VALID)
            {
                aboutBox.Close();
                var isActiveResultString = LicenseValidator.Utilities.GetIsActiveStatString(isActiveResult);
                Log.WarnFormat("CheckOnlineValidActivation: CheckIsActiveSN returned {0} and will exit", isActiveResultString);
                MessageBox.Show(isActiveResultString + " An Active Online Serial Number is required. Contact http://www.vendor.example/ActivationHelp.asp for more details.  Program will exit...");
                Application.Exit();
                return;
            }

            aboutBox.Close();
            
                // tbiFilePath is set from the second argument, so it is null when the program was
                // started without arguments.
                Application.Run(new Form1(Log)
                                    {
                                        tbiFilePath = filepath
                                    }); 
        }
        


    }
}
