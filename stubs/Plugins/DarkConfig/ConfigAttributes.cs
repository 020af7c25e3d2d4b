// Stand-in replacement for the DarkConfig library: the field/class attributes read by ConfigReifier (written for this project on YamlDotNet).
// They live in the global namespace because several game files use them without `using DarkConfig`.
using System;

/// <summary>On a field: the doc must contain it. On a class: every field of the class must be present unless marked [ConfigAllowMissing].</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field)]
public sealed class ConfigMandatoryAttribute : Attribute { }

/// <summary>On a field: the doc may omit it. On a class: every field of the class may be omitted unless marked [ConfigMandatory].</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field)]
public sealed class ConfigAllowMissingAttribute : Attribute { }

/// <summary>The reifier never reads or writes this field.</summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class ConfigIgnoreAttribute : Attribute { }
