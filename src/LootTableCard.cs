/*
 * Config for one loot table: the rewards to choose from, how they are drawn, which players it
 * applies to and which loot orderings it serves. FromDoc lets a single "Order" key replace the
 * Orders list, and falls back to just Any when no ordering is given.
 */
using DarkConfig;
using System;
using System.Text;

[Serializable, ConfigMandatory]
public class LootTableCard {
	[ConfigAllowMissing]
	public DrawType Draw;

	[ConfigAllowMissing]
	public LootOrdering[] Orders;

	[ConfigAllowMissing]
	public PlayerType Players;

	public MatchRewardsCard.Reward[] OneOf;

	public enum DrawType {
		Random,
		Deck
	}

	public enum PlayerType {
		Any,
		BoughtIAP
	}

	public LootTableCard() {}

	public LootTableCard( LootOrdering order, PlayerType players ) {
		Orders = new LootOrdering[] { order };
		Players = players;
	}

	public LootTableCard( LootOrdering[] orders, PlayerType players ) {
		Orders = orders;
		Players = players;
	}

	public override string ToString() {

		StringBuilder sb = new StringBuilder();

		// Orderings are joined with "&"; a table read with no ordering prints "[Order: Any,
		// Players: Any]".
		for ( int i = 0; i < Orders.Length; ++i ) {
			if ( i > 0 ) {
				sb.Append( "&" );
			}

			sb.Append( Orders[i] );
		}

		return "[Order: " + sb + ", Players: " + Players + "]";
	}


	public static LootTableCard FromDoc( LootTableCard existing, DarkConfig.DocNode doc ) {
		if ( existing == null ) {
			existing = new LootTableCard();
		}

		ConfigReifier.SetFieldsOnObject( ref existing, doc );

		// A single "Order" key overrides any Orders list already read from the same doc.
		if ( doc.ContainsKey( "Order" ) ) {
			existing.Orders = new LootOrdering[] { doc["Order"].As<LootOrdering>() };
		}

		if ( existing.Orders == null || existing.Orders.Length == 0 ) {
			existing.Orders = new LootOrdering[] { LootOrdering.Any };
		}

		return existing;
	}
}
