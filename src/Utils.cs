/*
 * Delay runs a callback after a number of seconds using a HOTween sequence of an interval followed
 * by the callback. ComputeHashSignature returns the HMAC-MD5 of a UTF-8 message under a UTF-8 key
 * as a lowercase hex string.
 */
using Holoville.HOTween;
using Holoville.HOTween.Core;
using System;
using System.Text;
using xBrainLab.Security.Cryptography;

public static class Utils
{
    public static void Delay(TweenDelegate.TweenCallback func, float delay)
    {
        Sequence s = new Sequence();
        s.AppendInterval(delay);
        s.AppendCallback(func);
        s.Play();
    }
    
    public static string ComputeHashSignature(string key, string message)
    {
        var encoding = new UTF8Encoding();
        byte[] keyBytes = encoding.GetBytes(key);
        byte[] messageBytes = encoding.GetBytes(message);
        
        var hmac = new HMACMD5(keyBytes);
        byte[] hashMessage = hmac.ComputeHash(messageBytes);

        // BitConverter gives dash-separated uppercase byte pairs, so removing the dashes and
        // lowering the case turns the 16-byte digest into 32 lowercase hex characters.
        string hashString = BitConverter.ToString(hashMessage)
                                        .Replace("-", string.Empty)
                                        .ToLower();
        return hashString;
    }
}
