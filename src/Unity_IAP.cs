/*
 * Connects the game's store interface to Unity IAP and registers each character that has a product
 * ID as a non-consumable product. A purchase starts in BeginPurchase, which allows only one
 * transaction at a time and shows a loading popup. Unity IAP then calls ProcessPurchase, which
 * forwards the receipt to analytics and starts the verification coroutine. That coroutine
 * validates the receipt locally and then with a remote service. It then fires the transaction's
 * success or failure callback, or restores the character when no transaction is pending, and
 * finally confirms the purchase with the store. CurrentTransaction and State are the shared state
 * that gates new purchases.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.Purchasing.Security;
using UE = UnityEngine.Object;

public class Unity_IAP : IStoreListener, IStore, IPluginInitalize
{
	public IStoreController controller;
	public IExtensionProvider extensions;
	/// <summary>
	/// Set for the length of one purchase and cleared once its outcome is reported; a null value
	/// during verification marks a restored purchase.
	/// </summary>
	private IStorePurchaseArgs CurrentTransaction;
	private StoreState State;
	/// <summary>
	/// Subtracted from the server's Sig reply before that reply is checked against the request key.
	/// </summary>
	private int ServerValidationSecretInt = 15648932;

	public string Name { get { return "Unity IAP"; } }
	public InitalizeState InitalizeState { get; private set; }

	public void InitalizePlugin()
	{
		InitalizeState = InitalizeState.Started;
		var builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());
		for ( var i = 0; i < CharacterManager.allCharacters.Length; i++ ) {
			if ( string.IsNullOrEmpty(CharacterManager.allCharacters[ i ].productID) ) { continue; }

			// Lowercased so that HandleNullTransaction can match store IDs against lowercased
			// character product IDs.
			builder.AddProduct(CharacterManager.allCharacters[ i ].productID.ToLower(), ProductType.NonConsumable);
		}
		UnityPurchasing.Initialize(this, builder);
	}

	public void BeginPurchase(IStorePurchaseArgs args)
	{
		// Any initialization state numerically below 2 is treated as not ready.
		if ( (int)InitalizeState < 2 ) {
			DC.Error("Failed to purchase: Not Initialized");
			return;
		}
		if ( CurrentTransaction != null ) {
			DC.Error("Failed to purchase: Current Transaction isn't null");
			return;
		}
		if ( State != StoreState.Idle ) {
			DC.Error("Failed to purchase: State isn't Idle");
			return;
		}
		DC.Log("Beginning purchase of " + args.ID, p : DC.Person.All, tag : Name);
		State = StoreState.Purchasing;
		CurrentTransaction = args;
		CanvasController.self.OpenPopup("Pop13_Loading", path : "UI/Screens/");

		// Both outcomes close the loading popup and return State to Idle, which allows the next
		// purchase.
		CurrentTransaction.onFailure += ClosePopup;
		CurrentTransaction.onSuccess += ClosePopup;
		try {
			controller.InitiatePurchase(args.ID);
		}
		catch ( Exception e ) {
			// If InitiatePurchase throws, onFailure still runs, so the popup closes.
			if ( CurrentTransaction != null ) { CurrentTransaction.onFailure(); }
			CurrentTransaction = null;
			DC.Error("Bad Purchase call " + e.Message + ":" + e.StackTrace, tag: Name);
		}
	}

	public void RestorePurchases()
	{
		if ( (int)InitalizeState < 2 ) {
			DC.Error("Failed to restore purchases: Not Initialized");
			return;
		}
		if ( CurrentTransaction != null ) {
			DC.Error("Failed to restore purchases: Current Transaction isn't null");
			return;
		}
		if ( State != StoreState.Idle ) {
			DC.Error("Failed to restore purchases: State isn't Idle");
			return;
		}
	}

	private void ClosePopup()
	{
		CanvasController.self.CloseScreen("Pop13_Loading");
		State = StoreState.Idle;
	}

	private void OpenError()
	{
		CanvasController.self.OpenPopup("Pop14_Error", path : "UI/Screens/");
	}

	#region implemented abstract members of IStoreListener

	public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
	{
		this.controller = controller;
		this.extensions = extensions;
		InitalizeState = InitalizeState.Initalized;
		State = StoreState.Idle;
		DC.Log("Unity IAP is ready", p : DC.Person.All, tag : Name);
	}

	public void OnInitializeFailed(global::UnityEngine.Purchasing.InitializationFailureReason error)
	{
		InitalizeState = InitalizeState.Failed;
		DC.Error("Unity IAP init fail: " + error.ToString(), tag : Name);
	}

	public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e)
	{
		DC.Log("Processing Purchase", p : DC.Person.All, tag : Name);
		try {
			// Failures while forwarding to analytics are caught and logged, so verification still
			// starts.
			var wrapper = (IDictionary)MiniJSON_LBF.Json.Deserialize(e.purchasedProduct.receipt);
			if ( wrapper != null ) {
				var payload = (IDictionary)MiniJSON_LBF.Json.Deserialize(wrapper[ "Payload" ].ToString());
				var json = (string)payload[ "json" ];
				var signature = (string)payload[ "signature" ];
				var analytics = PM.GetAll<IAnalytics>();
				for ( int i = 0; i < analytics.Count; i++ ) {
					analytics[ i ].ValidateReceipt(e.purchasedProduct.definition.id,
												   e.purchasedProduct.metadata.localizedPrice,
												   e.purchasedProduct.metadata.isoCurrencyCode,
												   json,
												   signature);
				}
			}
		}
		catch ( Exception er ) {
			DC.Error("Unable to forward Validate to IAnalytics " + er.Message + ":" + er.StackTrace);
		}
		Tools_Shared.CoroutinePump.StartCoroutine(UnityIAPVerifyReciept(e.purchasedProduct.receipt, e.purchasedProduct));
		// Pending keeps the purchase open in Unity IAP until the coroutine calls
		// ConfirmPendingPurchase.
		return PurchaseProcessingResult.Pending;
	}

	public void OnPurchaseFailed(Product i, PurchaseFailureReason p)
	{
		if ( CurrentTransaction != null ) {
			CurrentTransaction.onFailure();
			CurrentTransaction = null;
			// The error popup is skipped when the user cancelled.
			if ( p != PurchaseFailureReason.UserCancelled ) { OpenError(); }
		}
		DC.Error("Unity IAP Purchase fail : " + p.ToString(), tag : Name);
	}

	public IEnumerator UnityIAPVerifyReciept(string receipt, Product purchasedProduct)
	{
		string Store = "Unknown";
		var temp = (IDictionary)MiniJSON_LBF.Json.Deserialize(receipt);
		if ( temp != null ) {
			// Store stays "Unknown" when the receipt has no Store field; it only labels log lines.
			if ( temp.Contains("Store") ) { Store = (string)temp[ "Store" ]; }
		}
		var anal = PM.Get<IAnalytics>();
		bool valid = false;
		DC.Log("Beginning Reciept Verify", p : DC.Person.All, tag : Name);
		var CPValid = new CrossPlatformValidator(GooglePlayTangle.Data(),
												 AppleTangle.Data(),
												 Application.identifier);
		try {
			DC.Log(CPValid, p : DC.Person.All, tag : Name);
			var result = CPValid.Validate(receipt);
			// Reached only if Validate didn't throw, so valid here means the receipt passed the
			// local signature checks.
			valid = true;
			string msg = "Reciept is valid: ";

			foreach ( IPurchaseReceipt p in result ) {
				msg += "[" + p.productID + "|" + p.purchaseDate + "|" + p.transactionID + "|" + (DateTime.UtcNow - p.purchaseDate).TotalMinutes + "]";

				DC.Log("Local Receipt Transaction " + ((IPurchaseReceipt)p).transactionID, p : DC.Person.All, tag : Name);
			}
			DC.Log(msg, p : DC.Person.All, tag : Name);
		}
		catch ( IAPSecurityException ) {
			DC.Error("Invalid Receipt >:(", tag : Name, ForwardErrorToServer : true);
		}
		catch ( Exception e ) {
			DC.Error("Invalid Receipt >:( " + e.Message, tag : Name, ForwardErrorToServer : true);
		}
		DC.Log(Store + " Local Validation " + valid, p : DC.Person.All, tag : Name);

		if ( valid ) {
			string returnCode = "-1";
			DC.Log("Remote Validation", p : DC.Person.All, tag : Name);
			var wait = ServerValidation(receipt, ((string code, bool fine) => {
																			  returnCode = code;
																			  valid = fine;
																		  }));
			// Steps the server coroutine by hand and yields each value it yields, so its web
			// request waits run inside this coroutine; the callback can turn valid back to false.
			while ( wait.MoveNext() ) { yield return wait.Current; }
			DC.Log(Store + " Remote Validation Code " + returnCode, p : DC.Person.All, tag : Name);
		}
		DC.Log(Store + " Final Validity " + valid, p : DC.Person.All, tag : Name);

		// If all well... go forth and carry out your calling..
		if ( valid ) {
			// A valid receipt with no pending transaction is treated as a restored purchase.
			if ( CurrentTransaction != null ) {
				CurrentTransaction.onSuccess();
			}
			else { //restore purchase call
				DC.Log("Restoring Character " + purchasedProduct.definition.id, p : DC.Person.All, tag : Name);
				HandleNullTransaction(purchasedProduct);
			}
		}
		else if ( CurrentTransaction != null ) { CurrentTransaction.onFailure(); }
		// The transaction is cleared and the purchase confirmed whatever the outcome, so the store
		// doesn't hand this purchase back again.
		CurrentTransaction = null;
		controller.ConfirmPendingPurchase(purchasedProduct);
	}

	// Call server where you may validate with your Apple/cert (it could be encrypted on client - SHH)
	private IEnumerator ServerValidation(string receipt, System.Action<string, bool> OnComplete)
	{
		string code = "-1";
		var wrapper = (IDictionary)MiniJSON_LBF.Json.Deserialize(receipt);
		if ( wrapper != null ) {
			var store = (string)wrapper[ "Store" ];
			var payload = (string)wrapper[ "Payload" ];
			var desObj = MiniJSON_LBF.Json.Deserialize(payload);
			IDictionary Data;
			// A payload that isn't a JSON object is sent wrapped under a single key.
			if ( !(desObj is IDictionary) ) {

				Data = new Hashtable {
					{ "reciept", payload },
				};
			}
			else {
				Data = (IDictionary)desObj;
			}
			DC.Log("Payload " + MiniJSON_LBF.Json.Serialize(Data));
			var pre = UnityEngine.Random.Range(0, 999);
			var key = string.Empty;
			// The key is ten digits: three random, then pre zero-padded to three, then four
			// random, so with pre 7 it reads like 1230074567. Integer Range excludes its upper
			// bound, so the filler digits run from 0 to 8.
			for ( var i = 0; i < 3; i++ ) { key += UnityEngine.Random.Range(0, 9); }
			key += pre.ToString().PadLeft(3, '0');
			for ( var i = 0; i < 4; i++ ) { key += UnityEngine.Random.Range(0, 9); }

			var form = new WWWForm();
			form.AddField("Game", "GoBoom");
			form.AddField("Platform", store);
			form.AddField("Payload", MiniJSON_LBF.Json.Serialize(Data));
			form.AddField("Sig", key);
			form.AddField("V", Application.version);
			// The current ticks in the query make each request URL distinct.
			var www = new WWW("https://receipt-service.example/VerifyReciept.php?t=" + DateTime.Now.Ticks, form);
			yield return www;

			if ( !string.IsNullOrEmpty(www.error) ) {
				DC.Log(www.error);
				int num; // Assume server is encoding code in response if it isn't this is wrong
				// On an HTTP error, the first three characters of the error text are read as the
				// code; a parsed zero becomes -100.
				if ( !int.TryParse(www.error.Substring(0, 3), out num) ) { code = "-2"; }
				code = num.ToString();
				if ( num == 0 ) { code = "-100"; } // Zero means invalid receipt for us
				DC.Log(www.text);
			}
			else {
				DC.Log(www.text);
				var response = (IDictionary)MiniJSON_LBF.Json.Deserialize(www.text);
				code = response[ "code" ].ToString();

				if ( response.Contains("Debug") ) { DC.Log(response[ "Debug" ].ToString()); }

				// A reply without Sig gives -200; otherwise Sig minus the secret must be the
				// square of pre (for example 49 for pre 7), or the code becomes -300.
				if ( !response.Contains("Sig") ) { code = "-200"; }
				else {
					var returnedKey = long.Parse(response[ "Sig" ].ToString());
					returnedKey -= ServerValidationSecretInt;

					if ( Mathf.Sqrt(returnedKey) != pre ) { code = "-300"; }
				}
			}
		}
		else {
			code = "-100";
		}

		int returnCode = 0;
		bool valid = false;
		// Only a code that parses to exactly 0 counts as valid; -100 marks a receipt that couldn't
		// be read.
		if ( int.TryParse(code, out returnCode) ) { valid = returnCode == 0; }
		OnComplete(code, valid);
	}

	private void HandleNullTransaction(Product p)
	{
		for ( int i = 0; i < CharacterManager.allCharacters.Length; i++ ) {
			string id = CharacterManager.allCharacters[ i ].productID;
			id = id.ToLower();
			// Restores the first character whose lowercased product ID equals the store's ID; if
			// none matches, an error is logged.
			if ( !string.IsNullOrEmpty(id) && id.FastEquals(p.definition.id) ) {
				CharacterManager.RestoreCharacterPurchase(CharacterManager.allCharacters[ i ]);
				return;
			}
		}
		DC.Error("Unable to find purchase " + p.definition.id);
	}

	private enum StoreState
	{
		Idle,
		Purchasing,
		Restoring,
	}

	#endregion implemented abstract members of IStoreListener
}
