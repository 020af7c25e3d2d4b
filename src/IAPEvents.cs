using System;
using System.Collections.Generic;

/// <summary>
/// The store mediator's events, raised by the mediator and heard by the IAP manager and the
/// restore screen. Each starts with a no-op handler so raising it needs no null check.
/// </summary>
public static class IAPEvents
{
	public static Action StoreInitialized = delegate { };
	public static Action RestoreStarted = delegate { };
	public static Action<bool> RestoreFinished = delegate { };
	public static Action<string> PurchaseError = delegate { };
	public static Action<string, Dictionary<string, string>> PurchaseDone = delegate { };
	public static Action<string> PurchaseCancelled = delegate { };
}
