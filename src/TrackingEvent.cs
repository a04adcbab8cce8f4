using System.Collections.Generic;

/// <summary>
/// An event as AnalyticsManager builds it: the attributes hold "eventName", the payload the
/// event's values.
/// </summary>
public class TrackingEvent
{
	public Dictionary<string, object> Payload = new Dictionary<string, object>();
	protected Dictionary<string, object> m_attr = new Dictionary<string, object>();

	public TrackingEvent(string eventName)
	{
		EventName = eventName;
	}

	public string EventName
	{
		get { return (string)m_attr["eventName"]; }
		set { m_attr["eventName"] = value; }
	}

	public IEnumerable<KeyValuePair<string, object>> Attr
	{
		get { return m_attr; }
	}

	public TrackingEventData GetData()
	{
		TrackingEventData data = new TrackingEventData();
		data.attributes = new Dictionary<string, object>(m_attr);
		data.payload = Payload;
		return data;
	}
}

/// <summary>
/// The queued form of an event, written to tracking_queue.dat and sent in batches. sid and
/// appversion are stamped when the batch is prepared.
/// </summary>
public class TrackingEventData
{
	public Dictionary<string, object> attributes;
	public Dictionary<string, object> payload;
	public string sid;
	public string appversion;
}

/// <summary>
/// An event about the user, whose values are set as attributes beside "eventName".
/// </summary>
public class TrackingUserAttr : TrackingEvent
{
	public TrackingUserAttr() : base(null)
	{
	}

	public void Set(string key, object value)
	{
		m_attr[key] = value;
	}
}
