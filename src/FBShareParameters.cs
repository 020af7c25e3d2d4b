/*
 * Holds the link, texts and image that make up one Facebook share.
 */
using System;
using UnityEngine;

struct FBShareParameters
{
    public Uri Link;
    public string LinkName;
    public string LinkCaption;
    public string LinkDescription;
    public Texture2D Image;
    public string ImageLink;
}
