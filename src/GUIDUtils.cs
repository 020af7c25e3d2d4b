/*
 * Produces a per-device identifier string chosen by platform, and wraps static calls into a native
 * Android plugin class for device identifiers and a random number. GenerateMachineID picks the
 * source: iOS gets an empty string, Android asks the plugin for a UUID, WebGL gets a random pair
 * kept in PlayerPrefs, and every other platform gets the empty string from GetMacAddressDesktop.
 * Each Android helper opens the plugin class in a using block, so the Java class reference is
 * disposed after its single static call. A static 16-bit clock sequence is seeded from time values
 * in the static initializer.
 */
using UnityEngine;
using System;

public static class GUIDUtils
{
    /// <summary>
    /// Seeded by CreateInitialClockSeq; WraparoundIncrementClockSeq steps it by one and goes from
    /// 65535 back to 0.
    /// </summary>
    private static System.UInt16 clockSeq = CreateInitialClockSeq();

    public static string GenerateMachineID()
    {
        if (UnityEngine.Application.platform == RuntimePlatform.IPhonePlayer)
        {
            return GetiOSOpenUDID();
         }
        else if (UnityEngine.Application.platform == RuntimePlatform.Android)
        {
            string result = GetAndroidUUID();
            return result;
        }
		else if (UnityEngine.Application.platform == RuntimePlatform.WebGLPlayer)
		{
            return GetRandomizedMachineID();
        }
        else
        {
            // Reached on every platform other than iPhone, Android and WebGL, so the mobile guard
            // in GetMacAddressDesktop does not throw on this path.
            return GetMacAddressDesktop();
        }
    }

    private static void WraparoundIncrementClockSeq()
    {
        if (clockSeq == System.UInt16.MaxValue)
        {
            clockSeq = 0;
        }
        else
        {
            clockSeq++;
        }
    }

    private static System.UInt16 CreateInitialClockSeq()
    {
        System.Int32 tickCount = Environment.TickCount;
        System.UInt64 milliSecFromNewYears = (System.UInt64)Math.Floor((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds);

        // Mixes the low 16 bits of the tick count, shifted left by 4, with the low 16 bits of
        // milliseconds since 1970; for example, tick low bits 0x0001 and millisecond low bits
        // 0x0005 give 0x10 + 0x05 = 21.
        int seed = (((tickCount & 0xFFFF) << 4) + (int)(milliSecFromNewYears & 0xFFFF));
        System.Random rand = new System.Random(seed);

        //Set random bytes
        byte[] randomBuffer = new byte[2];
        rand.NextBytes(randomBuffer);

        // Two random bytes are read as an unsigned 16-bit value, so the result can be any number
        // from 0 to 65535.
        return System.BitConverter.ToUInt16(randomBuffer, 0);
    }

    public static string GetiOSOpenUDID()
    {
        return string.Empty;
    }

    public static string GetiOSAdvertisingId()
    {
        return string.Empty;
    }

    public static string GetiOSVendorId()
    {
        return string.Empty;
    }

    public static string GetAndroidIMEI()
    {
        // The plugin result is returned from inside the using block; the class reference is still
        // disposed on that return.
        using (var activityModelClass = new AndroidJavaClass("com.veldenia.AndroidUtilPlugin"))
        {
            if (activityModelClass != null)
            {
                return activityModelClass.CallStatic<string>("getAndroidIMEI");
				}
			}
        return string.Empty;
	}

    public static string GetAndroidID()
    {
        using (var activityModelClass = new AndroidJavaClass("com.veldenia.AndroidUtilPlugin"))
        {
            if (activityModelClass != null)
            {
                return activityModelClass.CallStatic<string>("getAndroidId");
			}
			}
        return string.Empty;
    }

    private static string GetAndroidUUID()
    {
        using (var activityModelClass = new AndroidJavaClass("com.veldenia.AndroidUtilPlugin"))
        {
            if (activityModelClass != null)
            {
                return activityModelClass.CallStatic<string>("getUUID");
            }
        }
        return string.Empty;
    }

    private static string GetAndroidMACAddress()
    {
        using (var activityModelClass = new AndroidJavaClass("com.veldenia.AndroidUtilPlugin"))
        {
            if (activityModelClass != null)
            {
                return activityModelClass.CallStatic<string>("getMACAddress");
			}
		}
        return string.Empty;
	}

    private static string GetAndroidSerialNumber()
	{
        using (var activityModelClass = new AndroidJavaClass("com.veldenia.AndroidUtilPlugin"))
        {
            if (activityModelClass != null)
            {
                return activityModelClass.CallStatic<string>("getAndroidSerialNumber");
			}
		}
        return string.Empty;
	}

    private static string GetAndroidAdvertisingId()
	{
        using (var activityModelClass = new AndroidJavaClass("com.veldenia.AndroidUtilPlugin"))
        {
            if (activityModelClass != null)
            {
                return activityModelClass.CallStatic<string>("getAndroidAdvertisingId");
            }
        }
        return string.Empty;
    }

    private static int GetSecureRandomInt()
    {
        using (var activityModelClass = new AndroidJavaClass("com.veldenia.AndroidUtilPlugin"))
        {
            if (activityModelClass != null)
            {
                return activityModelClass.CallStatic<int>("getSecureRandomInt");
			}
		}
        return 0;
    }

    private static string GetMacAddressDesktop()
    {
        // Throws on iPhone and Android because GenerateMachineID routes those platforms to their
        // own sources.
        if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.IPhonePlayer ||
            UnityEngine.Application.platform == UnityEngine.RuntimePlatform.Android)
            throw new System.InvalidOperationException("GetMacAddressDesktop should only be called for non-mobile environments.");

        return String.Empty;
    }

    private static string GetRandomizedMachineID()
    {
        if (UnityEngine.Application.platform != UnityEngine.RuntimePlatform.WebGLPlayer)
            throw new System.InvalidOperationException("GetRandomizedMachineID should only be called for WebGL.");

        // The first generated ID is persisted, so later calls and later sessions that keep the
        // same PlayerPrefs return the same string.
        if (PlayerPrefs.HasKey("RandomizedMachineID"))
		{
            return PlayerPrefs.GetString("RandomizedMachineID");
		}
		else
		{
            // rand1 comes from Unity's current random state; the reseed below makes rand2 depend
            // on the clock, with the tick count cast to int.
            int rand1 = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
            UnityEngine.Random.InitState((int)DateTime.Now.Ticks);
            int rand2 = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
            // Gives strings such as "-123_456": the two decimal numbers joined by an underscore.
            string rand = rand1.ToString() + "_" + rand2.ToString();
            PlayerPrefs.SetString("RandomizedMachineID", rand);
            return rand;
        }
    }
}
