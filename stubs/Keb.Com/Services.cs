// Stand-in for the drive communication library Keb.Com and the drive behind it: no serial port and
// no wire protocol. Each write is answered on another thread after a short delay, like a bus reply,
// or at once, before the request returns, when a test sets no delay; the drive prints one line of
// what it took.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Keb
{
    public interface IServicesCallback
    {
        void ServiceResponse(Keb.Com.reqEntry rsp, string text, params int[] data);
    }
}

namespace Keb.Com
{
    public class reqEntry
    {
        public int result;  // 0 = the drive took the write
    }

    public class Services
    {
        // The drive's answer to every write; a test may set another to reach the retry path.
        public static int DriveResult = 0;
        // The bus delay in ms before each answer; a test may set 0 for a drive that answers at once.
        public static int ReplyDelay = 30;

        private Dictionary<int, IServicesCallback> channels = new Dictionary<int, IServicesCallback>();
        private int nextChannel;

        public int OpenChannel(int comPort, int baud, int timeout, IServicesCallback cb)
        {
            if (comPort < 1)
                return -1;  // COM0 does not exist
            return open(cb);
        }

        public int OpenChannel(string device, UInt16 port, int timeout, IServicesCallback cb)
        {
            return open(cb);
        }

        public void ValueWriteRequest(int channel, int node, short index, int value, byte subIndex, int tag)
        {
            reply(channel, tag, "node " + node + " MOVILINK " + index + " sub " + subIndex + " value " + value);
        }

        public void ValueWriteRequest(int channel, int node, short index, int value, bool ipos, int tag)
        {
            reply(channel, tag, "node " + node + (ipos ? " IPOS variable " : " CP array index ") + index + " value " + value);
        }

        public void CANopenValueWriteRequest(int channel, int node, short index, int value, int subIndex, int tag)
        {
            reply(channel, tag, "node " + node + " CANopen " + index + " sub " + subIndex + " value " + value);
        }

        public void CloseChannel(int channel)
        {
            lock (channels)
                channels.Remove(channel);
        }

        private int open(IServicesCallback cb)
        {
            lock (channels)
            {
                channels[nextChannel] = cb;
                return nextChannel++;
            }
        }

        private void reply(int channel, int tag, string taken)
        {
            IServicesCallback cb;
            lock (channels)
                cb = channels[channel];
            reqEntry rsp = new reqEntry { result = DriveResult };
            Action answer = () =>
            {
                System.Console.WriteLine("drive: " + taken + " result " + rsp.result);
                cb.ServiceResponse(rsp, taken, tag);
            };
            if (ReplyDelay == 0)
                answer();
            else
                Task.Run(() => { Thread.Sleep(ReplyDelay); answer(); });
        }
    }
}
