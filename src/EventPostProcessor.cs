/*
 * Collects event cards, then gives each one an UnlockDepth by walking the UnlockedBy links
 * breadth-first, starting from the parentless events, which get depth 0.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

internal class EventPostProcessor {

	List<MatchEventCard> events = new List<MatchEventCard>();

	public void AddEvents( IList<MatchEventCard> newEvents ) {
		events.AddRange( newEvents );
	}

	public void PostProcess() {

		Queue<MatchEventCard> queue = new Queue<MatchEventCard>();

		List<string> done = new List<string>();

		for ( int i = 0; i < events.Count; ++i ) {

			var e = events[i];

			bool hasNoParent = string.IsNullOrEmpty( e.UnlockedBy );

			if ( hasNoParent ) {
				e.UnlockDepth = 0;
				queue.Enqueue( e );
			}
		}

		while ( queue.Count > 0 ) {
			var current = queue.Dequeue();

			done.Add( current.ID );

			int nextDepth = current.UnlockDepth + 1;

			for ( int i = 0; i < events.Count; ++i ) {
				var child = events[i];

				if ( child.UnlockedBy == current.ID ) {
					child.UnlockDepth = Mathf.Max( nextDepth, child.UnlockDepth );

					// A child keeps the larger of its current and new depth. It is queued at most
					// once at a time and never after it was processed, so a cycle cannot loop
					// forever. A deeper update that arrives after a child was processed is not
					// passed on to that child's own children.
					if ( !done.Contains( child.ID ) && !queue.Contains( child ) ) {
						queue.Enqueue( child );
					}
				}
			}
		}

	}
}
