/*
 * Base for config cards that hold a named list of match events. Event IDs are namespaced as list
 * name, then "/$", then event name, and the static helpers build, test and split that form.
 * FromDoc fills a derived card from config and marks the whole list deleted when the running
 * version is outside MinVersion/MaxVersion. It then drops deleted events and gives each remaining
 * event an ID, clearing MatchEventCard's doc cache before and after so cached Parent docs do not
 * carry over into the next list.
 */
using System;
using DarkConfig;
using System.Collections.Generic;

[Serializable, ConfigMandatory]
public abstract class EventsListCard {
	public string Name;

	[ConfigAllowMissing]
	public bool IsDeleted = false;

	public MatchEventCard[] Events;

	protected EventsListCard() {
	}

	public override string ToString() {
		return Name;
	}
	/// <summary>
	/// Linear search by full ID, so events of a named list must be looked up by their namespaced
	/// ID; returns null when nothing matches.
	/// </summary>
	public MatchEventCard FindEventWithID( string eventIDToFind ) {

		for ( int i = 0; i < Events.Length; ++i ) {
			if ( Events[i].ID == eventIDToFind ) {
				return Events[i];
			}
		}

		return null;
	}

	public static string GetNamespacedID( string listName, string eventName ) {
		// For example, list "Spring" and event "Race1" give "Spring/$Race1".
		return listName + "/$" + eventName;
	}

	public static bool IsNamespaced( string eventID ) {
		return eventID.Contains( "/$" );
	}

	/// <summary>
	/// Keeps an ID already set on the event; otherwise the event's Name is namespaced under the
	/// list, or left bare when the list is null.
	/// </summary>
	public static string CreateOrReuseID( EventsListCard listCard, MatchEventCard ev ) {
		return string.IsNullOrEmpty( ev.ID ) ? CreateID( listCard, ev.Name ) : ev.ID;
	}

	public static string CreateID( EventsListCard listCard, string eventName ) {
		return listCard == null ? eventName : GetNamespacedID( listCard.Name, eventName );
	}

	/// <summary>
	/// If "/$" is absent, the whole ID is returned.
	/// </summary>
	public static string SplitEventIDFromNamespace( string namespacedID ) {
		const string delim = "/$";

		int index = namespacedID.IndexOf( delim );

		// For "Spring/$Race1" the delimiter is at index 6, so the result starts at 8 and is
		// "Race1".
		int idStart = index < 0 ? 0 : index + delim.Length;

		return namespacedID.Substring( idStart );
	}

	protected static T FromDoc<T>( T existing, DarkConfig.DocNode doc ) where T : EventsListCard, new() {
		if ( existing == null ) {
			existing = new T();
		}

		MatchEventCard.ClearDocCache();
		ConfigReifier.SetFieldsOnObject( ref existing, doc );

		// The list is marked deleted, not removed, when the running version is below MinVersion or
		// above MaxVersion; versions equal to a bound still count as supported.
		if ( doc.ContainsKey( "MinVersion" ) ) {
			var min = Semver.SemVersion.Parse( doc["MinVersion"].StringValue );

			if ( min > AlphaGame.Instance.Info.SemanticVersion ) {
				existing.IsDeleted = true;
			}

		}

		if ( doc.ContainsKey( "MaxVersion" ) ) {
			var max = Semver.SemVersion.Parse( doc["MaxVersion"].StringValue );

			if ( max < AlphaGame.Instance.Info.SemanticVersion ) {
				existing.IsDeleted = true;
			}
		}

		// Events flagged IsDeleted are dropped here, before IDs are assigned, so only kept events
		// receive IDs.
		var goodEvents = new List<MatchEventCard>( existing.Events.Length );

		// subtract off ones that are deleted
		for ( int i = 0; i < existing.Events.Length; ++i ) {
			if ( existing.Events[i].IsDeleted == false ) {
				goodEvents.Add( existing.Events[i] );
			}
		}

		existing.Events = goodEvents.ToArray();


		for ( int i = 0; i < existing.Events.Length; ++i ) {
			var e = existing.Events[i];

			e.ID = CreateOrReuseID( existing, e );
		}

		MatchEventCard.ClearDocCache();

		return existing;
	}
}
