using System;
using System.Collections.Generic;
using EPO.Framework.Messaging;

namespace EPO.Framework.Probes.Measurements
{
	public class Measurement
	{
		public DateTime TimeStamp;
		public string DataKeyRoot;
		public string Key;
	}

	public class GenericNumberMeasurement : Measurement
	{
		public long Number;
	}
}

namespace EPO.Framework.Probes.Messages
{
	using EPO.Framework.Probes.Measurements;

	/// <summary>Measurements sent as message data.</summary>
	public class MeasurementMessageData : MessageData
	{
		public Measurement[] Measurements;

		public static MeasurementMessageData CreateDefault (Measurement[] measurements)
		{
			return new MeasurementMessageData { Measurements = measurements };
		}
	}

	/// <summary>Tells that a source is alive and which data keys it sends.</summary>
	public class HeartbeatMessageData : MessageData
	{
		public List<string[]> Keys = new List<string[]> ();
		public string SourceId;
		public DateTime TimeStamp;

		public void Add (string[] keys)
		{
			Keys.Add (keys);
		}
	}
}
