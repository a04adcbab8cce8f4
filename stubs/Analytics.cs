// Stand-in for the analytics vendor's client. It keeps the common data, and records each event
// with the common data beside it in sentEvents, where a real client would upload it. It logs
// each event.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Analytics : Singleton<Analytics>
{
	/// <summary>
	/// Raised before each event is recorded, so that the common data is current.
	/// </summary>
	public static event Action OnUpdateCommonData;

	public Dictionary<string, object> commonData = new Dictionary<string, object>();

	/// <summary>
	/// Each event as it would be uploaded: the common data, then the event's own fields and its
	/// "eventName".
	/// </summary>
	public List<Dictionary<string, object>> sentEvents = new List<Dictionary<string, object>>();

	public void UpdateCommonMetric(string name, object value)
	{
		commonData[name] = value;
	}

	public void UpdateCommonAttribute(string name, object value)
	{
		commonData[name] = value;
	}

	public void sendEvent(string eventName, Dictionary<string, object> parameters)
	{
		if (OnUpdateCommonData != null)
			OnUpdateCommonData();
		Dictionary<string, object> sent = new Dictionary<string, object>(commonData);
		foreach (KeyValuePair<string, object> kvp in parameters)
			sent[kvp.Key] = kvp.Value;
		sent["eventName"] = eventName;
		sentEvents.Add(sent);
		Debug.Log("[Analytics client] " + Newtonsoft.Json.JsonConvert.SerializeObject(sent));
	}

	public void sendPaymentEvent(string productName, string productId, int quantity, double price, string currency, string transactionId, string category, string eventName, float priceUSD, Dictionary<string, object> parameters)
	{
		Dictionary<string, object> payment = new Dictionary<string, object>(parameters);
		payment["product_name"] = productName;
		payment["product_id"] = productId;
		payment["quantity"] = quantity;
		payment["price"] = price;
		payment["currency"] = currency;
		payment["transaction_id"] = transactionId;
		payment["category"] = category;
		payment["price_usd"] = priceUSD;
		sendEvent(eventName, payment);
	}
}
