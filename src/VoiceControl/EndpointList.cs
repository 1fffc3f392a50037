using TextResources;

namespace VoiceControl
{
	internal static class EndpointList
	{
		/// <summary>Fallback app lines, or none when <paramref name="shield"/> is set.</summary>
		internal static string[] GetFallbackApps(bool shield)
		{
			// Three fallback apps normally, and an empty array for a Shield.
			if (!shield)
			{
				return new[] { StringTable.GetString637(), StringTable.GetString638(), StringTable.GetString639() };
			}
			return new string[0];
		}
	}
}
