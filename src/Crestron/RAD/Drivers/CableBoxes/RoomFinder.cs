using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace Crestron.RAD.Drivers.CableBoxes
{
	/// <summary>
	/// Finds which room a voice firing came from by walking the objects it was fired with
	/// and collecting every name and id that might identify the room.
	///
	/// The walk is bounded in depth and object count, and the report is bounded too, so a
	/// large or cyclic structure cannot cost unbounded work or flood the console.
	/// </summary>
	internal static class RoomFinder
	{
		/// <summary>
		/// The roots are at depth 0, so nothing deeper than depth 4 is queued.
		/// </summary>
		private const int MaxDepth = 4;
		/// <summary>
		/// Counts visited objects, not queued ones, so the queue can still hold more when the walk
		/// stops.
		/// </summary>
		private const int MaxObjects = 500;
		/// <summary>Caps the console report.</summary>
		private const int MaxReport = 1400;
		private const BindingFlags Declared = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;

		/// <summary>Everything a walk found, as plain accumulators.</summary>
		internal sealed class FoundItems
		{
			/// <summary>String-valued members — names and titles.</summary>
			internal readonly HashSet<string> FoundNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			/// <summary>Integral members — resource ids.</summary>
			internal readonly HashSet<int> FoundIds = new HashSet<int>();
			/// <summary>Everything visited, for the console.</summary>
			internal readonly StringBuilder Report = new StringBuilder();
		}

		/// <summary>
		/// Reads every member reachable from the given objects, including the targets of
		/// delegates they hold, and returns what it found.
		/// </summary>
		internal static FoundItems Look(params object[] starts)
		{
			// Null roots are skipped, and an empty argument list returns empty accumulators.
			var found = new FoundItems();

			// Reference identity, not Equals: two distinct objects must not collapse into one
			// merely because they compare equal.
			var visited = new HashSet<object>(new ReferenceComparer());
			var pending = new Queue<KeyValuePair<object, int>>();

			foreach (object start in starts)
			{
				if (start != null)
				{
					pending.Enqueue(new KeyValuePair<object, int>(start, 0));
				}
			}

			// Breadth-first, so objects nearer the roots are visited before the MaxObjects cap is
			// hit.
			while (pending.Count > 0 && visited.Count < MaxObjects)
			{
				KeyValuePair<object, int> item = pending.Dequeue();
				if (!visited.Add(item.Key))
				{
					continue;
				}

				try
				{
					Visit(item.Key, item.Value, found, pending);
				}
				catch (Exception ex)
				{
					// A member that throws on read must not end the walk.
					Add(found, "<" + item.Key.GetType().Name + " " + ex.GetType().Name + ">");
				}
			}

			return found;
		}

		private static void Visit(object target, int depth, FoundItems found, Queue<KeyValuePair<object, int>> queue)
		{
			Type type = target.GetType();

			// The object's own type is recorded once per object, not per member.
			if (depth <= 2 && !type.FullName.StartsWith("System.", StringComparison.Ordinal))
			{
				Add(found, type.FullName);
			}

			// DeclaredOnly walks the class and then each base, so every inherited member is read once.
			for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
			{
				foreach (PropertyInfo property in t.GetProperties(Declared))
				{
					// Indexers are skipped because they need arguments.
					if (property.GetIndexParameters().Length != 0)
					{
						continue;
					}

					// Reading a property can have side effects and can throw.
					if (Names(property.Name, property.PropertyType))
					{
						Note(property.Name, Read(() => property.GetValue(target, null)), found);
					}
				}

				foreach (FieldInfo field in t.GetFields(Declared))
				{
					// A field that cannot be read counts as null and is skipped.
					object value = Read(() => field.GetValue(target));
					if (value == null)
					{
						continue;
					}

					if (Names(field.Name, value.GetType()))
					{
						Note(field.Name, value, found);
					}

					Delegate registered = value as Delegate;
					if (registered != null)
					{
						// Each delegate target is walked because an event handler's owner may
						// carry the room identity.
						foreach (Delegate handler in registered.GetInvocationList())
						{
							// Static handlers have a null Target and are not followed.
							if (handler.Target != null && depth < MaxDepth)
							{
								queue.Enqueue(new KeyValuePair<object, int>(handler.Target, depth + 1));
							}
						}
					}
					else if (depth < MaxDepth && Worthwhile(value.GetType()))
					{
						queue.Enqueue(new KeyValuePair<object, int>(value, depth + 1));
					}
				}
			}
		}

		/// <summary>A member is worth naming if either its name or its type could be the answer.</summary>
		private static bool Names(string name, Type type)
		{
			// Matches case-insensitively anywhere in the member name or the type name.
			return name.IndexOf("rea", StringComparison.OrdinalIgnoreCase) >= 0
				|| type.Name.IndexOf("rea", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		private static void Note(string name, object value, FoundItems found)
		{
			if (value == null)
			{
				return;
			}

			string text = value as string;
			if (text != null)
			{
				if (text.Trim().Length > 0)
				{
					found.FoundNames.Add(text.Trim());
				}
			}
			else if (value is int || value is uint || value is short || value is ushort || value is long)
			{
				// Only named resource ids: any other integer is more likely an index than a room.
				if (name.EndsWith("ResourceId", StringComparison.OrdinalIgnoreCase))
				{
					found.FoundIds.Add(Convert.ToInt32(value));
				}
			}
			else if (!(value is System.Collections.IEnumerable))
			{
				Note("id", Member(value, "id") ?? Member(value, "localId"), found);
				Note("name", Member(value, "name") ?? Member(value, "IpAddress"), found);
			}

			Add(found, name + "=" + (value != null ? value.ToString() : null));
		}

		/// <summary>
		/// One named, guarded read of a property.
		/// </summary>
		private static object Member(object target, string name)
		{
			// A property with this name that is hidden by several declarations makes GetProperty
			// throw; Look catches this per object.
			PropertyInfo property = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
			return property == null || property.GetIndexParameters().Length != 0 ? null : Read(() => property.GetValue(target, null));
		}

		private static object Read(Func<object> read)
		{
			try
			{
				return read();
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Not every object is worth walking: only driver-side types are followed; primitives,
		/// enums, arrays, collections and the platform's own types are leaves.
		/// </summary>
		private static bool Worthwhile(Type type)
		{
			string name = type.FullName ?? string.Empty;
			return !type.IsPrimitive && !type.IsEnum && !type.IsArray && !typeof(System.Collections.IEnumerable).IsAssignableFrom(type)
				&& name.StartsWith("Crestron.", StringComparison.Ordinal) && !name.StartsWith("Crestron.SimplSharpPro", StringComparison.Ordinal);
		}

		private static void Add(FoundItems found, string text)
		{
			// The check happens before appending, so one long entry can take the report past
			// MaxReport.
			if (found.Report.Length < MaxReport)
			{
				found.Report.Append(text).Append(',');
			}
		}

		/// <summary>Equality by reference, so the walk terminates on cyclic structure.</summary>
		private sealed class ReferenceComparer : IEqualityComparer<object>
		{
			bool IEqualityComparer<object>.Equals(object x, object y) { return ReferenceEquals(x, y); }
			int IEqualityComparer<object>.GetHashCode(object obj) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj); }
		}
	}
}
