/*
 * Implements Iconnection with fixed results: read, write and waitForData return 0, open returns
 * false and close does nothing. The two constructor strings are only stored in properties.
 */
namespace PmaxSnifferMessages
{
	internal class Connection : Iconnection
	{
		#region Constructors
		public Connection()
		{
		}

        /// <summary>
        /// Stores choice and filesSuffix without checking them; no member of this class reads them.
        /// </summary>
        public Connection(string choice, string filesSuffix)
		{
			this.choice = choice;
            this.filesSuffix = filesSuffix;
		}
		#endregion

		#region Properties

        public string choice { get; set; }
        public string filesSuffix { get; set; }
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
		
        public void close()
		{
			
		}

        public bool open()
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
