namespace SockM
{
	/// <summary>
	/// Settings for both ends. Timeouts and intervals are in milliseconds; toAddr/toPort is where
	/// the receiving side opens each tunnelled connection.
	/// </summary>
	public class Config
	{
		public string toAddr = "localhost";
		public int toPort;
		/// <summary>Client only: the local port whose connections are tunnelled.</summary>
		public int listenPort;
		public int serverPort = 11280;
		public string serverAddr;
		public int closeDetectionTimeout = 2 * 60 * 1000;
		public int connectRetryInterval = 5 * 1000;
	}
}
