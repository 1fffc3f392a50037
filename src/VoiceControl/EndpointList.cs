using TextResources;

namespace VoiceControl
{
	internal static class EndpointList
	{
		/// <summary>Fallback hosts, or none when <paramref name="localOnly"/> is set.</summary>
		internal static string[] GetFallbackHosts(bool localOnly)
		{
			// Three fallback hosts normally, and an empty array when only local hosts are wanted.
			if (!localOnly)
			{
				return new[] { StringTable.GetString637(), StringTable.GetString638(), StringTable.GetString639() };
			}
			return new string[0];
		}
	}
}
