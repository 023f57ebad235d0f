/*
 * A console tool that reads a device, a baud or port value, a node and up to eight triples of
 * parameter index, service code and value from the command line, then writes each value to the
 * node through a channel from Keb.Com.Services. Each write is asynchronous: run sets a volatile
 * flag, issues the request and polls until the ServiceResponse callback stores the reply and
 * clears the flag. A failed write is retried on the same job, and the fifth failure in a row stops
 * the loop. The exit code is the last result, -100 if the channel cannot open, or -110 for bad
 * arguments.
 */
using System;
using System.Globalization;
using Keb;
using Keb.Com;

namespace ParaWriter
{
    class Program : IServicesCallback
    {
        private Keb.Com.Services myServ;
        private int Channel;
        private int ReturnCode;
        private int RetryCnt;
        /// <summary>
        /// Volatile so that the polling loop in run sees the change made by the callback.
        /// </summary>
        private volatile bool WaitingForRsp;
        private Keb.Com.reqEntry Response;
        private string RspText;
        private int[] RspData;

        // command line parameters
        private string ComDevice;
        private int BaudPort;
        private int Node;
        private int JobCnt;
        private short[] ParaIdx;
        private byte[] SetSubIdx;
        private int[] Service;  // service type, 0=Movi, 1=ipos, 14 = CANopen
        private int[] ParaValue;

        static int Main(string[] args)
        {
            int i;
            Program prog;
            string service;

            prog = new Program();
            // Six arguments are the minimum: device, baud or port, node, and one triple.
            if (args.Length < 6)
            {
                // return error
                return -110; // -110 == error in command line
            }


            prog.ComDevice = args[0];
            prog.BaudPort = prog.parseText(args[1]);
            prog.Node = prog.parseText(args[2]);
            prog.JobCnt = 0;
            prog.ParaIdx = new short[8];
            prog.SetSubIdx = new byte[8];
            prog.Service = new int[8];
            prog.ParaValue = new int[8];

            i = 3;
            int ln = args.Length - 3;
            // Arguments are taken three at a time, and one or two trailing leftovers are ignored;
            // with 10 arguments, ln goes 7, 4, 1, so two jobs are read and the last argument is
            // dropped.
            while (ln >= 3)
            {
                prog.ParaIdx[prog.JobCnt] = (short)prog.parseText(args[i]);   // parameter
                service = args[i + 1];
                service = service.ToLower();
                // The first letter selects the service; for 'm' and any other letter, the rest of
                // the token is the subindex, so "m2" gives subindex 2 and "c0x10" gives 16.
                if (service[0] == 'i') // ipos
                {
                    prog.Service[prog.JobCnt] = 1;
                    prog.SetSubIdx[prog.JobCnt] = 1;
                }
                else if (service[0] == 'a') // array index
                {
                    prog.Service[prog.JobCnt] = 1;
                    prog.SetSubIdx[prog.JobCnt] = 0;
                }
                else if (service[0] == 'm') // movi-spacebus
                {
                    prog.Service[prog.JobCnt] = 0;
                    prog.SetSubIdx[prog.JobCnt] = (byte)prog.parseText(service.Substring(1));
                }
                else // CANopen
                {
                    prog.Service[prog.JobCnt] = 14;
                    prog.SetSubIdx[prog.JobCnt] = (byte)prog.parseText(service.Substring(1));
                }
                prog.ParaValue[prog.JobCnt] = prog.parseText(args[i+2]);
                prog.JobCnt++;
                i += 3;
                ln -= 3;
                // The arrays hold eight jobs, so a ninth complete triple is rejected.
                if ((prog.JobCnt > 7) && (ln >= 3))
                {
                    return -110; // -110 == error in command line
                }
            }

            return prog.run();
        }

        private int run()
        {
            myServ = new Keb.Com.Services();
            ReturnCode = -10;


            System.Console.WriteLine("Opening : " + ComDevice + " - " + BaudPort.ToString());

            // A name such as "COM3", matched case-insensitively, opens port 3 through the integer
            // overload; any other name is passed as text, with BaudPort cast to UInt16.
            if (ComDevice.StartsWith("com", true, null))
            {
                Channel = myServ.OpenChannel(int.Parse(ComDevice.Substring(3)), BaudPort, 500, this);
            }
            else
            {
                Channel = myServ.OpenChannel(ComDevice, (UInt16)BaudPort, 500, this);
            }

            if (Channel < 0)
            {
                System.Console.WriteLine("ERROR : Cannot open");
                return -100;
            }

            System.Console.WriteLine("open successful");

            // i advances only after a successful write, so a failing job is repeated rather than
            // skipped.
            for (int i = 0; i < JobCnt; )
            {
                System.Console.WriteLine("Starting job #" + i.ToString());

                // Set before the request, as the callback may clear it before the request returns.
                WaitingForRsp = true;
                if (Service[i] == 0)  // MOVI-spacebus
                {
                    myServ.ValueWriteRequest(Channel, Node, ParaIdx[i], ParaValue[i], SetSubIdx[i], i);
                }
                else if (Service[i] == 1) // IPOS
                {
                    if (SetSubIdx[i] == 1) // ipos
                        myServ.ValueWriteRequest(Channel, Node, ParaIdx[i], ParaValue[i], true, i);
                    else // CP array index
                        myServ.ValueWriteRequest(Channel, Node, ParaIdx[i], ParaValue[i], false, i);
                }
                else // CANopen
                {
                    myServ.CANopenValueWriteRequest(Channel, Node, ParaIdx[i], ParaValue[i], SetSubIdx[i], i);
                }

                while (WaitingForRsp)
                {
                    System.Threading.Thread.Sleep(10);
                }

                // Response was stored by the callback before it cleared WaitingForRsp.
                ReturnCode = Response.result;


                if (ReturnCode != 0)
                {
                    RetryCnt++;
                    // RetryCnt is reset on each success, so only consecutive failures count toward
                    // the limit of five.
                    if (RetryCnt > 4)
                        break;
                }
                else
                {
                    RetryCnt = 0;
                    i++;
                }
                
            }

            // The channel is closed both after all jobs succeed and after retries run out.
            myServ.CloseChannel(Channel);
            
            return ReturnCode;
        }

        /// <summary>
        /// Parses decimal, or hex written with a trailing "h" or a leading "0x", so "1Ah" and
        /// "0x1A" both give 26; any text that cannot be parsed yields 0.
        /// </summary>
        private int parseText(string s)
        {
            System.Globalization.NumberStyles myStyle = System.Globalization.NumberStyles.Integer;
            int n;

            try
            {
                s = s.ToLower();
                if (s.EndsWith("h"))
                {
                    s = s.TrimEnd('h');
                    myStyle = NumberStyles.HexNumber;
                }

                if (s.StartsWith("0x"))
                {
                    s = s.TrimStart('0', 'x');
                    myStyle = NumberStyles.HexNumber;
                }

                n = int.Parse(s,myStyle);
            }
            catch
            {
                n = 0;
            }
            return n;

        }

        void IServicesCallback.ServiceResponse(Keb.Com.reqEntry rsp, string text, params int[] data)
        {
            Response = rsp;
            RspText = text;
            RspData = data;
            // The flag is cleared last, so run reads Response only after it has been set.
            WaitingForRsp = false;

        }

    }
}
