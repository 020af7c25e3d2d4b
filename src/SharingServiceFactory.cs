/*
 * Always returns a new Android sharing service, whatever the platform.
 */
using UnityEngine;


public static class SharingServiceFactory
{
    public static ISharingService Create()
    {
        return new SharingAndroidService();
    }
}
