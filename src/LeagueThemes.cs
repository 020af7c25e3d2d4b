/*
 * Unity asset holding named colour themes for leagues. Lookups compare names exactly and return
 * null when none matches, including GetDefault when defaultName names no theme.
 */
using System;
using UnityEngine;

[Serializable]
public class LeagueThemes : ScriptableObject {

	[Serializable]
	public class Theme {
		public string Name;
		public Color BGFore;
		public Color BGRear;
		public Color Pedestal;
	}

	[SerializeField]
	Theme[] Themes = null;

	[SerializeField]
	string defaultName = null;

	public Theme FindThemeNamed( string themeNameToFind ) {

		for ( int i = 0; i < Themes.Length; ++i ) {
			if ( Themes[i].Name == themeNameToFind ) {
				return Themes[i];
			}
		}

		return null;
	}

	public Theme GetDefault() {
		return FindThemeNamed( defaultName );
	}
}
