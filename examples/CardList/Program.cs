using System;
using System.Collections.Generic;
using CommunicationSettings.CPUtils;

namespace CardList
{
    /// <summary>
    /// Lists the cards (CPUtilities.CPList and the access-point cards) with their names, types and
    /// log devices, and reads one setting of each: the keep-alive time of an Ethernet card's TCP/IP
    /// log device, the baud rate of a Profibus card's active log device.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            Print("Cards", CPUtilities.CPList);
            Print("Access point cards", CPUtilities.AccessPointsCPList);
        }

        private static void Print(string title, List<CP> cards)
        {
            Console.WriteLine(title + ":");
            foreach (CP cp in cards)
            {
                Console.WriteLine("  {0,-13} {1,-38} {2,-15} board {3}", cp.Name, cp.DisplayName, cp.DeviceType, cp.Board);
                foreach (LogDevice logDevice in cp.LogDevices)
                {
                    Console.WriteLine("      {0,-10} {1}", logDevice.Type, logDevice.Name);
                }
                int error;
                if (cp is CPIE && ((CPIE)cp).TcpLogDevice != null)
                {
                    int seconds = ((CPIE)cp).TcpLogDevice.GetKeepAliveTime(out error);
                    Console.WriteLine("      keep-alive time: {0}", error == 0 ? seconds + " s" : "error " + error);
                }
                else if (cp is CPPB)
                {
                    var active = (LogDevicePB)cp.ActiveLogDevice;
                    BaudRateEnum baudrate = active.GetBaudrate(out error);
                    Console.WriteLine("      baud rate of {0}: {1}", active.Name, error == 0 ? baudrate.ToString() : "error " + error);
                }
            }
        }
    }
}
