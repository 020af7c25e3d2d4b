using System.Runtime.CompilerServices;
using LitJson;

/// <summary>
/// A saved match definition holds its bears' levelled modifiers: they are written field by field,
/// since the mapper would also follow the struct's static s_invalid into itself.
/// </summary>
static class LevelledModifierJson
{
	[ModuleInitializer]
	internal static void Register()
	{
		JsonMapper.RegisterExporter<AlphaMatchDefinition.LevelledModifier>((modifier, writer) =>
		{
			writer.WriteObjectStart();
			writer.WritePropertyName("Owner");
			writer.Write(modifier.Owner);
			writer.WritePropertyName("_BearName");
			writer.Write(modifier._BearName);
			writer.WritePropertyName("Description");
			writer.Write(modifier.Description);
			writer.WritePropertyName("Level");
			writer.Write(modifier.Level);
			writer.WritePropertyName("ActiveIndex");
			writer.Write(modifier.ActiveIndex);
			writer.WritePropertyName("Modifiers");
			JsonMapper.ToJson(modifier.Modifiers, writer);
			writer.WriteObjectEnd();
		});
	}
}
