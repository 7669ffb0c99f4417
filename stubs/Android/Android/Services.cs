// Stand-in for the system services of Mono.Android that 002_ERClientAndroid asks for: Android.Net.ConnectivityManager
// (a network is active when any network interface of this machine is up), Android.Locations.LocationManager (this
// machine has no location provider), Android.Telephony.TelephonyManager (no SIM card), and Android.Accounts'
// NetworkErrorException.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Android.Net
{
	public class Network : Java.Lang.Object
	{
	}

	public enum ConnectivityType
	{
		Mobile = 0,
		Wifi = 1
	}

	public class NetworkInfo : Java.Lang.Object
	{
		public enum State
		{
			Connected,
			Disconnected
		}

		readonly State state;

		internal NetworkInfo(State state)
		{
			this.state = state;
		}

		public State GetState()
		{
			return state;
		}
	}

	public class ConnectivityManager : Java.Lang.Object
	{
		static bool Up
		{
			get
			{
				return NetworkInterface.GetAllNetworkInterfaces().Any(i =>
					i.OperationalStatus == OperationalStatus.Up || i.NetworkInterfaceType == NetworkInterfaceType.Loopback);
			}
		}

		public Network ActiveNetwork
		{
			get { return Up ? new Network() : null; }
		}

		/// <summary>The machine's network counts as Wi-Fi; there is no mobile network.</summary>
		public NetworkInfo GetNetworkInfo(ConnectivityType type)
		{
			return new NetworkInfo(type == ConnectivityType.Wifi && Up ? NetworkInfo.State.Connected : NetworkInfo.State.Disconnected);
		}
	}
}

namespace Android.Locations
{
	public enum Accuracy
	{
		NoRequirement = 0
	}

	public enum Availability
	{
	}

	public class Criteria : Java.Lang.Object
	{
		public Accuracy Accuracy { get; set; }
	}

	public class Location : Java.Lang.Object
	{
		public double Latitude { get; }
		public double Longitude { get; }
	}

	public interface ILocationListener
	{
	}

	public class LocationManager : Java.Lang.Object
	{
		public IList<string> GetProviders(Criteria criteria, bool enabledOnly)
		{
			return new List<string>();
		}

		public Location GetLastKnownLocation(string provider)
		{
			throw new ArgumentException("provider doesn't exist: " + provider);
		}

		public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener)
		{
			throw new ArgumentException("provider doesn't exist: " + provider);
		}

		public void RemoveUpdates(ILocationListener listener)
		{
		}
	}
}

namespace Android.Telephony
{
	public class TelephonyManager : Java.Lang.Object
	{
		public string Line1Number
		{
			get { return null; }
		}
	}
}

namespace Android.Accounts
{
	public class NetworkErrorException : Exception
	{
		public NetworkErrorException(string message) : base(message)
		{
		}
	}
}
