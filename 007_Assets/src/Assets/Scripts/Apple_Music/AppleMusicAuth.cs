/*
 * Reports itself unconfigured with a null developer token; the constructor ignores its arguments.
 */
using System.Security.Cryptography;
using UnityEngine;

public class AppleMusicAuth
{
    public bool IsConfigured => false;
    public string DeveloperToken => null;

    public AppleMusicAuth(string teamId, string keyId, string privateKey) { }
}
