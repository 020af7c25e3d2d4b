/// <summary>
/// Defines affinity advantages: Angry beats Happy, Sad beats Angry, Happy beats Sad, and Brave and
/// Scary beat each other. Any other value is treated as weak to Happy. GetAffinityModifiedLevel
/// doubles a bear's level when its affinity beats the given one. For example, a level 3 Sad bear
/// against Angry gives 6. A null affinity leaves the level unchanged.
/// </summary>
public static class AffinityUtils {
	public static readonly int StrongAffinityLevelMultiplier = 2;

	public static bool IsStrongerThan(this Affinity maybeStronger, Affinity maybeWeaker) {
		return GetStrongerAffinity(maybeWeaker) == maybeStronger;
	}

	public static Affinity GetStrongerAffinity(this Affinity weakerAffinity) {
        switch (weakerAffinity) {
			case Affinity.Happy:
				return Affinity.Angry;
			case Affinity.Angry:
				return Affinity.Sad;
			case Affinity.Sad:
				return Affinity.Happy;
			case Affinity.Scary:
				return Affinity.Brave;
			case Affinity.Brave:
				return Affinity.Scary;
			default:
				return Affinity.Happy;
		}
	}

	public static bool IsWeakToBear(this Affinity maybeWeakAffinity, UnlockedBear bear) {
		return IsStrongerThan(bear.Definition.Affinity, maybeWeakAffinity);
	}

	public static int GetAffinityModifiedLevel(this UnlockedBear maybeStrongBear, Affinity? weakAffinity) {
		return weakAffinity != null && IsWeakToBear((Affinity) weakAffinity, maybeStrongBear)
			? maybeStrongBear.Level * StrongAffinityLevelMultiplier
			: maybeStrongBear.Level;
	}
}
