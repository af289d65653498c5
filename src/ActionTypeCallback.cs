/*
 * Wraps a typed delegate so callbacks stored as the non-generic ICallback can be invoked with any
 * object. Objects that are not a T are ignored.
 */
using System;
using UnityEngine;

public partial class AssetCatalogCallback
{
    private class ActionTypeCallback<T> : ICallback
    {
        public Action<T> action;

        public ActionTypeCallback(Action<T> action)
        {
            this.action = action;
        }

        public void Invoke(object o)
        {
            if (o is T)
            {
                if (action != null)
                {
                    action((T)o);
                }
            }
        }

        public void Sub(Action<T> action)
        {
            // Adds the new delegate to the existing chain instead of replacing it.
            this.action = (Action<T>)Delegate.Combine(this.action, action);
        }
    }

    private interface ICallback
    {
        void Invoke(object o);
    }
}
