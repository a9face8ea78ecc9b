/*
 * Entry point that hides its console window, reads the server address and credentials from
 * application settings, and takes family and revision as two integer arguments. It builds an
 * FtpTask and calls open through Iconnection. The leading digit of any exception message becomes
 * the exit code. A wrong argument count or a message that does not start with a digit gives -1,
 * and success gives 0.
 */
using System;
using System.Runtime.InteropServices;
using PmaxSnifferMessages;

namespace ClientFTP
{
    class Program
    {
        #region Fields
        const int SW_HIDE = 0;
        const int SW_SHOW = 5;

        

        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        
        #endregion

        static void MainUpload(string[] args)
        { 
        }


        public static int Main(string[] args)
        {
            IntPtr hWnd = GetConsoleWindow();
            ShowWindow(hWnd, SW_HIDE);

            string uri = Properties.Settings.Default.uri;
            string folder = "";
            string userName = Properties.Settings.Default.userName;
            string password = Properties.Settings.Default.password;

            if (args.Length != 2)
            {
                return -1;
            }

            int family = int.Parse(args[0]);
            int revision = int.Parse(args[1]);

            try
            {
                Iconnection connection = new FtpTask(uri, folder, userName, password, family, revision);  
                connection.open();
            }

            catch (Exception ec)
            {
                // FtpTask messages start with a digit code, so '6 4 1 ...' returns 6. Only the
                // first character is read, which means only one-digit codes come through.
                string excErrCode = ec.Message.Substring(0, 1);

                try 
                {
                    return int.Parse(excErrCode);
                }

                catch (FormatException)
                {
                    return -1;
                }
            }

            return 0;
        }
    }
}
