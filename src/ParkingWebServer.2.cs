namespace Navigator_Server_v._1._0
{
    public partial class ParkingWebServer
    {
        /// <summary>
        /// Every TCP status, stop and restart endpoint reads the device-link server through this
        /// one readonly field.
        /// </summary>
        private readonly ParkingTcpServer _tcpServer;
    }
}
