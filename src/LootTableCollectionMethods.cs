/*
 * Extension methods that pick the loot table best fitting a set of requested orderings and a
 * player type. FindBestTableForOrders scores every table with IsUsable and keeps the first with
 * the highest TableMatch, returning null if all of them score None. A table is usable only if
 * every ordering it lists was requested. Its score then reflects whether the player type and the
 * orderings match exactly or only generically.
 */
using System.Collections.Generic;

public static class LootTableCollectionMethods
{
	public static readonly IList<LootOrdering> s_allOrderings = (LootOrdering[])System.Enum.GetValues( typeof( LootOrdering ) );

	public static bool IsInteresting( this IList<LootOrdering> orders )
	{
		// no ordering restriction
		if ( orders == null ) {
			return false;
		}

		// Interesting means a real restriction: more than one ordering, or a single ordering other
		// than Any. Null, empty and a lone Any are not interesting.
		return ( orders.Count > 0 && ( orders.Count > 1 || orders[0] != LootOrdering.Any ) );
	}

	public static bool Contains( this IList<LootOrdering> orders, LootOrdering candidateMember )
	{
		return orders.Contains( candidateMember );
	}

	public static LootTableCard FindBestTableForOrders( this LootTableCard[] tables, IList<LootOrdering> orders, LootTableCard.PlayerType playerRequest )
	{
		var bestMatch = TableMatch.None;

		LootTableCard bestCandidate = null;

		for ( int i = 0; i < tables.Length; ++i ) {

			var candidate = tables[i];
			var newMatch = candidate.IsUsable( orders, playerRequest );

			// The strict comparison keeps the earliest table when scores tie.
			if ( bestMatch < newMatch ) {
				bestMatch = newMatch;
				bestCandidate = candidate;
			}
		}

		return bestMatch == TableMatch.None ? null : bestCandidate;
	}

	enum TableMatch
	{
		None,// not usable
		Generic,// ignoring it
		Partial,// settling for it
		PartialStrongOrder,// settling for it at least has the right order
		Perfect, // match 100%
	}

	static TableMatch IsUsable( this LootTableCard table, IList<LootOrdering> orderRequests, LootTableCard.PlayerType playerRequest )
	{
		// A table for the exact, specific player type scores Perfect, and a table for Any players
		// scores Generic. Anything else rules the table out, so a request for Any can never score
		// Perfect here.
		var playerMatch = ( table.Players == playerRequest && playerRequest != LootTableCard.PlayerType.Any ) ?
						 TableMatch.Perfect :
						 ( table.Players == LootTableCard.PlayerType.Any ) ?
						 TableMatch.Generic : TableMatch.None;

		if ( playerMatch == TableMatch.None ) {
			return TableMatch.None;
		}

		bool tableIsInteresting = table.Orders.IsInteresting();

		if ( !tableIsInteresting ) {
			// An unrestricted table is Perfect for an unrestricted request and Generic otherwise,
			// and any disagreement with the player score yields Partial. For example, a table for
			// Any players and Any order, with both requests Any, gives Generic against Perfect, so
			// the result is Partial.
			var match = orderRequests.IsInteresting() ? TableMatch.Generic : TableMatch.Perfect;

			return playerMatch == match ? playerMatch : TableMatch.Partial;
		}

		// at least one missing
		bool missingMatch = false;
		// Every ordering the table lists must be among the requested ones; a null request fails
		// this for any interesting table.
		for ( int i = 0; i < table.Orders.Length; ++i ) {
			var order = table.Orders[i];

			if ( orderRequests == null || !orderRequests.Contains( order ) ) {
				missingMatch = true;
			}
		}

		if ( missingMatch ) {
			return TableMatch.None;
		}

		int nRequestsPresent = 0;

		for ( int i = 0; orderRequests != null && i < orderRequests.Count; ++i ) {

			if ( table.Orders.Contains( orderRequests[i] ) ) {

				nRequestsPresent++;
			}
		}

		// Partial when the request holds orderings the table lacks, Perfect when the table covers
		// them all. orderRequests cannot be null here, because that case already returned None
		// above.
		var orderMatch = nRequestsPresent < orderRequests.Count ? TableMatch.Partial : TableMatch.Perfect;

		if ( orderMatch == TableMatch.None ) {
			return TableMatch.None;
		}

		if ( playerMatch == orderMatch ) {
			return playerMatch;
		}

		// When the two scores differ, full order coverage ranks as PartialStrongOrder, above plain
		// Partial.
		return orderMatch == TableMatch.Perfect ? TableMatch.PartialStrongOrder : TableMatch.Partial;
	}
}
