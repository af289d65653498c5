/*
 * Sends analytics events to a web endpoint as a form post of subject, sub-event and two integers.
 * The post runs in a coroutine that is never waited on.
 */
using System.Collections;
using System.Collections.Generic;
using static Tools_Shared;
using UnityEngine;

public class SelrolinAnalytics : IAnalytics, IPluginInitalize
{
    public string Name
    {
        get { return "Selrolin Analytics"; }
    }
    public InitalizeState InitalizeState { get; private set; }
    public void InitalizePlugin()
    {
        InitalizeState = InitalizeState.Initalized;
    }
    /// <summary>
    /// Does nothing; receipts are not sent here.
    /// </summary>
    public void ValidateReceipt(string productId, decimal price, string isoCurrencyCode,string receipt, string signature)
    {
    }

    public void TrackEvent(string Event, string SubEvent, int Agg1, int Agg2)
    {
        SimpleAnalytics(Event,SubEvent,Agg1,Agg2);
    }

	public static void SimpleAnalytics(string subject, string SubEvent, int Agg1, int Agg2)
	{
        WWWForm form = new WWWForm();
        // The field keys S, Se, O and T carry subject, SubEvent, Agg1 and Agg2.
        form.AddField("S", subject);
        form.AddField("Se", SubEvent);
        form.AddField("O", Agg1);
        form.AddField("T", Agg2);
        CoroutinePump.StartCoroutine(SendAnalytics(form));
    }

    static IEnumerator SendAnalytics(WWWForm form)
    {
        // The coroutine only waits for the request to finish; the response and any error are
        // ignored.
        WWW www = new WWW("https://api.example/api/Analytics/v2.php", form);
        yield return www;
    }
}
