/*
 * Base Iconnection implementation that holds the FTP server address, folder and credentials. Its
 * transfer members return fixed values, and FtpTask supplies the working open.
 */
namespace PmaxSnifferMessages
{
	public class Ftp : Iconnection
	{
        public Ftp()
		{
		}

        public Ftp(string uri, string folder, string userName, string password)
		{
            this.uri = uri;
            this.folder = folder;
            this.userName = userName;
            this.password = password;
		}
        
        #region Properties
        public string uri { get; set; }
        public string folder { get; set; }
        public string userName { get; set; }
        public string password { get; set; }
		#endregion

		#region Interface Methods
        public long write(byte[] buf, long size)
		{
			try
			{
                return 0;
			}
			catch
			{
				return -1;
			}
		}
        public long read(byte[] buf, long size)
        {
            try
            {
                return 0;
            }
            catch
            {
                return -1;
            }
        }
        /// <summary>
        /// Iconnection.close on an FtpTask lands here, because FtpTask declares its own close
        /// without override and does not restate the interface.
        /// </summary>
        public virtual void close()
		{
			
		}
        /// <summary>
        /// Virtual, so Program.Main's open call through Iconnection runs FtpTask's override.
        /// </summary>
        public virtual bool open()
		{
			return false;
		}
        public int waitForData(long time)
		{
            return 0;
		}
		#endregion
	}
}
