/*
 * Contract implemented by Connection and Ftp; Program.Main calls only open through it.
 */
namespace PmaxSnifferMessages
{
    internal interface Iconnection
    {
        long write(byte[] buf, long size);
        long read(byte[] buf, long size);
        void close();
        bool open();
        int waitForData(long time);
    }
}
