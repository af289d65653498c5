/*
 * Reads the device's default Java locale through Android JNI and returns its language code. It
 * prefers the three-letter form, then the two-letter form, and falls back to "eng" when both are
 * empty or any call throws.
 */
using System;
using UnityEngine;

namespace Localization
{
    public class ISOImporter
    {
        public static string ISO
        {
            get
            {
                // The using blocks dispose both Java proxies after the code is read.
                using (AndroidJavaClass androidJavaClass = new AndroidJavaClass("java.util.Locale"))
                {
                    using (AndroidJavaObject androidJavaObject = androidJavaClass.CallStatic<AndroidJavaObject>("getDefault", new object[0]))
                    {
                        try
                        {
                            // Java's getISO3Language throws MissingResourceException when no
                            // three-letter code exists. The catch turns that into "eng" without
                            // trying getLanguage.
                            string iso3 = androidJavaObject.Call<string>("getISO3Language", new object[0]);
                            if (string.IsNullOrEmpty(iso3))
                            {
                                string iso2 = androidJavaObject.Call<string>("getLanguage", new object[0]);
                                if (string.IsNullOrEmpty(iso2))
                                {
                                    // Logging happens only in development builds.
                                    if (Debug.isDebugBuild)
                                    {
                                        Debug.Log("Android Cannot find ISO Fallback to english");
                                    }
                                    return "eng";
                                }
                                if (Debug.isDebugBuild)
                                {
                                    Debug.Log("Android ISO2 = " + iso2);
                                }
                                // Callers may receive either a two-letter or a three-letter code.
                                return iso2;
                            }
                            if (Debug.isDebugBuild)
                            {
                                Debug.Log("Android ISO3 = " + iso3);
                            }
                            return iso3;
                        }
                        catch (Exception ex)
                        {
                            if (Debug.isDebugBuild)
                            {
                                Debug.LogError(ex.Message);
                            }
                            return "eng";
                        }
                    }
                }
            }
        }
    }
}
