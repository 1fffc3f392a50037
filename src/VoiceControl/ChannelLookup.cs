/*
 * Builds an in-memory index from a CSV channel list and resolves free-form, spoken-style channel
 * requests to its entries. The constructor reads the header row to find three columns, groups each
 * row by its name column, and registers several normalized spellings of its id and alternate name
 * as keys. Lookup upper-cases and tokenizes the request and first tries to read it as a channel
 * number. It then tries each segment of the request and finally the whole request through
 * LookupTokens, which moves from number, to alias table, to exact spelling keys, to a similarity
 * search over all keys. Every path returns the high-definition variant with the same base id in
 * the same name group when one exists, and the shared instance is built lazily under a lock from
 * an embedded resource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using TextResources;

namespace VoiceControl
{
    /// <summary>
    /// Index of the channels in the bundled channel list, used to resolve a spoken channel
    /// request to a guide entry by number, alias, name or close spelling.
    /// </summary>
    internal sealed class ChannelLookup
    {
        private const string ResourceFileName = "DirectvChannels.csv";

        /// <summary>
        /// Similarity threshold for FindClosestKey on the 2*matches/(total length) scale computed
        /// by Ratio; two 9-character keys need 8 matching characters (16/18 ≈ 0.889), because 7
        /// give only 0.778.
        /// </summary>
        private const double MinimumRatio = 0.88;

        /// <summary>
        /// Maps a spoken spelling, in the upper-cased, separator-joined form LookupTokens builds,
        /// to a value looked up in the name column; two of the spellings share one target, and keys
        /// compare ordinally.
        /// </summary>
        private static readonly Dictionary<string, string> NameAliases =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { StringTable.GetString346(), StringTable.GetString347() },
                { StringTable.GetString348(), StringTable.GetString349() },
                { StringTable.GetString350(), StringTable.GetString351() },
                { StringTable.GetString352(), StringTable.GetString353() },
                { StringTable.GetString354(), StringTable.GetString355() },
                { StringTable.GetString356(), StringTable.GetString357() },
                { StringTable.GetString358(), StringTable.GetString357() },
                { StringTable.GetString359(), StringTable.GetString360() },
                { StringTable.GetString361(), StringTable.GetString362() },
            };

        /// <summary>
        /// Filler phrases that StripFillerWords removes from the start of a request, each stored as
        /// its words; they are tested in this order and the first match in a pass wins.
        /// </summary>
        private static readonly string[][] LeadingPhrases = SplitPhrases(StringTable.GetString363(), StringTable.GetString364(), StringTable.GetString365(), StringTable.GetString366(), StringTable.GetString367(), StringTable.GetString368(), StringTable.GetString369(), StringTable.GetString370(), StringTable.GetString371(), StringTable.GetString372(), StringTable.GetString373(), StringTable.GetString374(), StringTable.GetString375(), StringTable.GetString376(), StringTable.GetString377(), StringTable.GetString378(), StringTable.GetString379(), StringTable.GetString380(), StringTable.GetString381(), StringTable.GetString382(), StringTable.GetString383(), StringTable.GetString384(), StringTable.GetString385(), StringTable.GetString386(), StringTable.GetString387(), StringTable.GetString388(), StringTable.GetString389());

        /// <summary>
        /// A single filler word dropped from the end of a request; it reuses the string of the
        /// first leading phrase.
        /// </summary>
        private static readonly string[] TrailingWords = new string[] { StringTable.GetString363() };

        /// <summary>
        /// Endings that LookupTokens tries cutting off the joined words, which gives one more
        /// spelling to match.
        /// </summary>
        private static readonly string[] DroppableSuffixes = new string[] { StringTable.GetString390(), StringTable.GetString391(), StringTable.GetString392(), StringTable.GetString393() };

        /// <summary>
        /// Words for single digits, two of which mean zero; ParseChannelNumber reads them, and
        /// LookupTokens uses them to write digit words as numerals.
        /// </summary>
        private static readonly Dictionary<string, int> DigitWords =
            new Dictionary<string, int>(StringComparer.Ordinal)
            {
                { StringTable.GetString394(), 0 }, { StringTable.GetString395(), 0 },
                { StringTable.GetString396(), 1 }, { StringTable.GetString397(), 2 }, { StringTable.GetString398(), 3 },
                { StringTable.GetString399(), 4 }, { StringTable.GetString400(), 5 }, { StringTable.GetString401(), 6 },
                { StringTable.GetString402(), 7 }, { StringTable.GetString403(), 8 }, { StringTable.GetString404(), 9 }
            };

        /// <summary>
        /// Words for 10 to 19, which ParseChannelNumber writes as a two-digit piece.
        /// </summary>
        private static readonly Dictionary<string, int> TeenWords =
            new Dictionary<string, int>(StringComparer.Ordinal)
            {
                { StringTable.GetString405(), 10 }, { StringTable.GetString406(), 11 }, { StringTable.GetString407(), 12 },
                { StringTable.GetString408(), 13 }, { StringTable.GetString409(), 14 }, { StringTable.GetString410(), 15 },
                { StringTable.GetString411(), 16 }, { StringTable.GetString412(), 17 }, { StringTable.GetString413(), 18 },
                { StringTable.GetString414(), 19 }
            };

        /// <summary>
        /// Words for multiples of ten from 20 to 90; when a nonzero digit word follows,
        /// ParseChannelNumber adds the two.
        /// </summary>
        private static readonly Dictionary<string, int> TensWords =
            new Dictionary<string, int>(StringComparer.Ordinal)
            {
                { StringTable.GetString415(), 20 }, { StringTable.GetString416(), 30 }, { StringTable.GetString417(), 40 }, { StringTable.GetString418(), 50 },
                { StringTable.GetString419(), 60 }, { StringTable.GetString420(), 70 }, { StringTable.GetString421(), 80 }, { StringTable.GetString422(), 90 }
            };

        /// <summary>
        /// TokenPattern, SegmentSeparator and QualitySuffixPattern are case-sensitive and are only
        /// applied to invariant upper-cased text.
        /// </summary>
        private static readonly Regex TokenPattern = new Regex(StringTable.GetString423());

        private static readonly Regex SegmentSeparator = new Regex(StringTable.GetString424());

        private static readonly Regex QualitySuffixPattern = new Regex(StringTable.GetString425());

        /// <summary>
        /// One row of the channel list: the name column that groups rows, the alternate name and id
        /// that supply spelling keys, and a high-definition flag derived from them.
        /// </summary>
        internal sealed class ChannelEntry
        {
            internal string Name;

            internal string AltName;

            internal string Id;

            /// <summary>
            /// Set once in the constructor from the suffix of the id or the alternate name.
            /// </summary>
            internal bool IsHighDefinition;
        }

        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Created by the first successful GetInstance call and returned by every later call.
        /// </summary>
        private static ChannelLookup instance;

        /// <summary>
        /// The shared index, built once from the channel list embedded in the assembly.
        /// </summary>
        internal static ChannelLookup GetInstance()
        {
            // The check and the build both run under the lock, so concurrent first callers wait
            // and then share one instance.
            lock (SyncRoot)
            {
                if (instance != null)
                {
                    return instance;
                }

                // If the resource is missing or the constructor throws, the exception propagates
                // and instance stays null, so the next call tries again.
                using (Stream stream = typeof(ChannelLookup).Assembly.GetManifestResourceStream(StringTable.GetString329()))
                {
                    if (stream == null)
                    {
                        throw new InvalidOperationException(StringTable.GetString330());
                    }

                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        instance = new ChannelLookup(reader);
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Rows grouped by their exact name text; they are looked up with parsed channel numbers
        /// and with alias targets.
        /// </summary>
        private readonly Dictionary<string, List<ChannelEntry>> entriesByName =
            new Dictionary<string, List<ChannelEntry>>(StringComparer.Ordinal);

        // Normalized spellings of each entry's id and names, pointing at the entry.
        private readonly Dictionary<string, ChannelEntry> entriesByKey =
            new Dictionary<string, ChannelEntry>(StringComparer.Ordinal);

        /// <summary>
        /// When false, LookupTokens skips the NameAliases stage entirely.
        /// </summary>
        private readonly bool useAliases;

        /// <summary>
        /// Aliases are on by default; only the two-argument form can turn them off.
        /// </summary>
        internal ChannelLookup(TextReader reader)
            : this(reader, true)
        {
        }

        internal ChannelLookup(TextReader reader, bool useAliases)
        {
            this.useAliases = useAliases;
            // The first line is the header; a missing line counts as an empty header, which then
            // fails the column check.
            List<string> headers = ParseCsvLine(reader.ReadLine() ?? string.Empty);
            int nameColumn = headers.IndexOf(StringTable.GetString331());
            int altNameColumn = headers.IndexOf(StringTable.GetString332());
            int idColumn = headers.IndexOf(StringTable.GetString333());
            // All three columns must be found by exact, case-sensitive header text, or
            // construction fails before any row is read.
            if (nameColumn < 0 || altNameColumn < 0 || idColumn < 0)
            {
                throw new InvalidOperationException(StringTable.GetString334());
            }

            string line;
            while ((line = reader.ReadLine()) != null)
            {
                List<string> fields = ParseCsvLine(line);
                string name = GetField(fields, nameColumn);
                string altName = GetField(fields, altNameColumn);
                string id = GetField(fields, idColumn);
                // Rows without a name or id are skipped; a blank alternate name is allowed and
                // only adds no alternate keys.
                if (name.Length == 0 || id.Length == 0)
                {
                    continue;
                }

                ChannelEntry entry = new ChannelEntry { Name = name, AltName = altName, Id = id };
                // An entry counts as high definition when its upper-cased id ends with one
                // string-table suffix or its upper-cased alternate name ends with another; AddKey
                // and PreferHighDefinition both rely on this flag.
                entry.IsHighDefinition = id.ToUpperInvariant().EndsWith(StringTable.GetString335(), StringComparison.Ordinal)
                       || altName.ToUpperInvariant().EndsWith(StringTable.GetString336(), StringComparison.Ordinal);
                List<ChannelEntry> group;
                // Groups keep file order, which FindByName and PreferHighDefinition depend on
                // because both start from the first matching entry.
                if (!entriesByName.TryGetValue(name, out group))
                {
                    entriesByName.Add(name, group = new List<ChannelEntry>());
                }

                group.Add(entry);
                // Removing QualitySuffixPattern matches from the alternate name gives a fourth
                // spelling, so a request that leaves that ending off can still hit a key.
                string plainAltName = QualitySuffixPattern.Replace(altName.ToUpperInvariant(), string.Empty).Trim();
                // The keys are the id's letters and digits, the id without its high-definition
                // suffix, and the two alternate-name spellings; empty keys and keys already taken
                // are handled by AddKey.
                string[] keys = new string[] { KeepAlphanumeric(id), StripHdSuffix(id), KeepAlphanumeric(altName), KeepAlphanumeric(plainAltName) };
                foreach (string key in keys)
                {
                    this.AddKey(key, entry);
                }
            }
        }

        /// <summary>The number of distinct channels indexed.</summary>
        internal int CountGroups() =>
            entriesByName.Count;

        /// <summary>
        /// Resolve a spoken channel request to a guide entry, or null when nothing matches.
        /// <paramref name="message"/> receives a short explanation of the resolution either way.
        /// </summary>
        internal ChannelEntry Lookup(string request, out string message)
        {
            // Null becomes empty, and everything downstream works on invariant upper case.
            string upper = (request ?? string.Empty).ToUpperInvariant();
            List<string> tokens = Tokenize(upper);
            // A request with no tokens gets its own message and no further matching.
            if (tokens.Count == 0)
            {
                message = StringTable.GetString337();
                return null;
            }

            // The whole request, with fillers stripped but repeats kept, is read as a number
            // first; if it parses but names no unambiguous group, matching continues with the
            // segments.
            string number = ParseChannelNumber(StripFillerWords(tokens));
            if (number != null)
            {
                ChannelEntry byNumber = this.FindByName(number);
                if (byNumber != null)
                {
                    message = StringTable.GetString338() + number;
                    return byNumber;
                }
            }

            // Each distinct segment of the request is tried on its own, last segment first,
            // before the request as a whole.
            List<List<string>> segments = new List<List<string>>();
            // Each separator-delimited part is tokenized on its own; parts without tokens are
            // dropped.
            foreach (string segment in SegmentSeparator.Split(upper))
            {
                List<string> segmentTokens = Tokenize(segment);
                // A segment whose tokens equal an earlier segment's word for word is kept only
                // once, at its first position.
                if (segmentTokens.Count > 0 && !segments.Exists(existing => SequenceEquals(existing, segmentTokens)))
                {
                    segments.Add(segmentTokens);
                }
            }

            // Walking backwards tries the last distinct segment first; the first segment that
            // resolves wins, and its message is the one returned.
            for (int index = segments.Count - 1; index >= 0; index--)
            {
                ChannelEntry bySegment = this.LookupTokens(segments[index], out message);
                if (bySegment != null)
                {
                    return bySegment;
                }
            }

            // The full token list is tried only when no segment resolved; a failed LookupTokens
            // leaves message null, so the fallback text is set below.
            ChannelEntry byTokens = this.LookupTokens(tokens, out message);
            if (byTokens != null)
            {
                return byTokens;
            }

            message = StringTable.GetString339();
            return null;
        }

        private ChannelEntry LookupTokens(List<string> tokens, out string message)
        {
            message = null;
            // Consecutive repeated words are collapsed before fillers are stripped; the number
            // check at the top of Lookup does not collapse them.
            List<string> words = StripFillerWords(RemoveRepeats(tokens));
            if (words.Count == 0)
            {
                return null;
            }

            // Words that read as a number end the search for these tokens either way: a number
            // without an unambiguous group returns null, and no name or similarity matching is
            // tried on them.
            string number = ParseChannelNumber(words);
            if (number != null)
            {
                ChannelEntry byNumber = this.FindByName(number);
                if (byNumber != null)
                {
                    message = StringTable.GetString338() + number;
                }

                return byNumber;
            }

            // The words as spoken, without a droppable suffix, with two extra endings, and
            // with digit words written as digits.
            string joined = string.Join(StringTable.GetString53(), words.ToArray());
            // Order matters: each of the three matching stages below walks this list in order and
            // stops at its first hit.
            List<string> candidates = new List<string> { joined };
            foreach (string suffix in DroppableSuffixes)
            {
                if (joined.EndsWith(StringTable.GetString53() + suffix, StringComparison.Ordinal))
                {
                    // A joined string ending in the separator plus a droppable suffix loses both
                    // the suffix and that one separator character.
                    candidates.Add(joined.Substring(0, joined.Length - suffix.Length - 1));
                }
            }

            // The two string-table endings are appended directly, without a separator, as two more
            // spellings.
            candidates.Add(joined + StringTable.GetString340());
            candidates.Add(joined + StringTable.GetString341());
            List<string> withDigits = new List<string>();
            foreach (string word in words)
            {
                // Only single digit words become numerals here; teen and tens words stay as words.
                withDigits.Add(DigitWords.ContainsKey(word) ? DigitWords[word].ToString() : word);
            }

            string joinedDigits = string.Join(StringTable.GetString53(), withDigits.ToArray());
            // The numeral spelling is added only when at least one word actually changed.
            if (joinedDigits != joined)
            {
                candidates.Add(joinedDigits);
            }

            // The alias table is tried before the spellings themselves.
            if (useAliases)
            {
                foreach (string candidate in candidates)
                {
                    // An alias value goes through FindByName and its ambiguity check, so a missing
                    // or ambiguous target lets the next candidate's alias be tried.
                    if (NameAliases.TryGetValue(candidate, out string alias))
                    {
                        ChannelEntry byAlias = this.FindByName(alias);
                        if (byAlias != null)
                        {
                            message = StringTable.GetString342() + candidate;
                            return byAlias;
                        }
                    }
                }
            }

            // FindByKey reduces each candidate with KeepAlphanumeric first, so separators and
            // punctuation in a candidate do not affect exact matching.
            foreach (string candidate in candidates)
            {
                ChannelEntry byKey = this.FindByKey(candidate);
                if (byKey != null)
                {
                    message = StringTable.GetString343();
                    return byKey;
                }
            }

            // Last resort: the closest stored spelling, only for spellings of at least five characters.
            foreach (string candidate in candidates)
            {
                // Only candidates with at least five letters and digits are searched fuzzily, and
                // the first candidate in list order that yields a close key wins, even if a later
                // one would score higher.
                string key = KeepAlphanumeric(candidate);
                if (key.Length >= 5)
                {
                    string closest = this.FindClosestKey(key);
                    if (closest != null)
                    {
                        message = StringTable.GetString344() + closest;
                        // The message reports the stored key that matched, not the spoken
                        // candidate, and the entry still passes through PreferHighDefinition.
                        return this.PreferHighDefinition(entriesByKey[closest]);
                    }
                }
            }

            return null;
        }

        private void AddKey(string key, ChannelEntry entry)
        {
            if (key.Length == 0)
            {
                return;
            }

            ChannelEntry existing;
            // A key stays with the entry that claimed it first unless the newcomer is high
            // definition and the holder is not; a standard row with id K followed by a
            // high-definition row whose stripped id is K hands key K to the latter, while the
            // reverse order leaves it with the high-definition row.
            if (entriesByKey.TryGetValue(key, out existing) && (!entry.IsHighDefinition || existing.IsHighDefinition))
            {
                return;
            }

            entriesByKey[key] = entry;
        }

        // The high-definition variant of the same feed is preferred when the channel has one.
        private ChannelEntry PreferHighDefinition(ChannelEntry entry)
        {
            // Only the entry's own name group is searched, and the first high-definition row in
            // file order whose stripped id equals this entry's base id is returned; without one,
            // the entry itself comes back.
            string baseId = StripHdSuffix(entry.Id);
            List<ChannelEntry> group;
            if (entriesByName.TryGetValue(entry.Name, out group))
            {
                foreach (ChannelEntry candidate in group)
                {
                    if (candidate.IsHighDefinition && StripHdSuffix(candidate.Id) == baseId)
                    {
                        return candidate;
                    }
                }
            }

            return entry;
        }

        // A name is accepted only when all of its entries are variants of the first entry's id.
        private ChannelEntry FindByName(string name)
        {
            List<ChannelEntry> group;
            if (!entriesByName.TryGetValue(name, out group) || group.Count == 0)
            {
                return null;
            }

            // Every id in the group, stripped, must start with the first row's stripped id: ids K
            // and K-plus-suffix both reduce to K and pass, while K and L make the name ambiguous
            // and return null. Only the first row is compared against, so K then KA passes but KA
            // then K does not.
            string baseId = StripHdSuffix(group[0].Id);
            foreach (ChannelEntry candidate in group)
            {
                if (!StripHdSuffix(candidate.Id).StartsWith(baseId, StringComparison.Ordinal))
                {
                    return null;
                }
            }

            return this.PreferHighDefinition(group[0]);
        }

        private ChannelEntry FindByKey(string spelling)
        {
            ChannelEntry entry;
            // The spelling is reduced to letters and digits before the exact lookup; a miss
            // returns null.
            return entriesByKey.TryGetValue(KeepAlphanumeric(spelling), out entry) ? this.PreferHighDefinition(entry) : null;
        }

        /// <summary>
        /// The stored key most similar to the given one: length and shared-character bounds
        /// first, then the matching-blocks ratio, which must reach the minimum; ties go to the
        /// ordinally greater key. Keys of 200 characters or more are not compared.
        /// </summary>
        private string FindClosestKey(string target)
        {
            // The length cap applies to the target only; stored keys of any length are still
            // compared.
            if (target.Length >= 200)
            {
                return null;
            }

            // positions lists each target character's indices in ascending order, which
            // CountMatchingBlocks needs to stop scanning early; counts holds how often each
            // character occurs.
            Dictionary<char, List<int>> positions = new Dictionary<char, List<int>>();
            Dictionary<char, int> counts = new Dictionary<char, int>();
            for (int index = 0; index < target.Length; index++)
            {
                List<int> indices;
                if (!positions.TryGetValue(target[index], out indices))
                {
                    positions.Add(target[index], indices = new List<int>());
                }

                indices.Add(index);
                int count;
                counts.TryGetValue(target[index], out count);
                counts[target[index]] = count + 1;
            }

            string bestKey = null;
            double bestRatio = 0;
            foreach (string key in entriesByKey.Keys)
            {
                int totalLength = key.Length + target.Length;
                // Each test bounds the next one from above (matching blocks ≤ common characters ≤
                // shorter length), so a key that fails a cheap test could not pass a later one.
                // For a 9-character target, only keys of 8 to 11 characters pass this length test.
                if (Ratio(Math.Min(key.Length, target.Length), totalLength) < MinimumRatio)
                {
                    continue;
                }

                if (Ratio(CountCommonChars(key, counts), totalLength) < MinimumRatio)
                {
                    continue;
                }

                double ratio = Ratio(CountMatchingBlocks(key, target.Length, positions), totalLength);
                if (ratio < MinimumRatio)
                {
                    continue;
                }

                // Ties go to the ordinally greater key, so the result does not depend on the order
                // in which the dictionary enumerates its keys.
                if (bestKey == null || ratio > bestRatio || (ratio == bestRatio && string.CompareOrdinal(key, bestKey) > 0))
                {
                    bestKey = key;
                    bestRatio = ratio;
                }
            }

            return bestKey;
        }

        private static double Ratio(int matches, int totalLength)
        {
            // With both strings empty, the ratio is 1.0 instead of a division by zero;
            // FindClosestKey does not reach that case because its targets have at least five
            // characters.
            return totalLength != 0 ? 2.0 * matches / totalLength : 1.0;
        }

        private static int CountCommonChars(string candidate, Dictionary<char, int> available)
        {
            // Returns the size of the multiset intersection: remaining starts at the target's
            // count the first time a character appears and drops by one per occurrence. Key AAB
            // against target counts A:1, B:1 scores 2, because the second A finds nothing left.
            Dictionary<char, int> remaining = new Dictionary<char, int>();
            int matches = 0;
            foreach (char character in candidate)
            {
                int count;
                if (!remaining.TryGetValue(character, out count))
                {
                    available.TryGetValue(character, out count);
                }

                remaining[character] = count - 1;
                if (count > 0)
                {
                    matches += 1;
                }
            }

            return matches;
        }

        private static int CountMatchingBlocks(string candidate, int targetLength, Dictionary<char, List<int>> positions)
        {
            int total = 0;
            // Repeatedly finds the longest common run inside a pair of ranges, adds its length,
            // and queues the ranges to its left and right on a stack instead of recursing. For
            // candidate ABXCD and target ABYCD it takes AB first (CD is as long but found later,
            // and only longer runs replace the best), then CD on the right, then nothing for X
            // against Y, for a total of 4.
            Stack<int[]> pending = new Stack<int[]>();
            pending.Push(new int[] { 0, candidate.Length, 0, targetLength });
            while (pending.Count > 0)
            {
                int[] range = pending.Pop();
                int candidateStart = range[0];
                int candidateEnd = range[1];
                int targetStart = range[2];
                int targetEnd = range[3];
                int bestCandidate = candidateStart;
                int bestTarget = targetStart;
                int bestSize = 0;
                // previous maps a target index to the length of the common run ending there at the
                // prior candidate index; current starts empty for each candidate character, so a
                // run breaks wherever the diagonal continuation is missing.
                Dictionary<int, int> previous = new Dictionary<int, int>();
                for (int candidateIndex = candidateStart; candidateIndex < candidateEnd; candidateIndex++)
                {
                    Dictionary<int, int> current = new Dictionary<int, int>();
                    List<int> indices;
                    if (positions.TryGetValue(candidate[candidateIndex], out indices))
                    {
                        foreach (int targetIndex in indices)
                        {
                            // Indices are ascending, so those before the range are skipped and the
                            // first one past it ends the scan.
                            if (targetIndex < targetStart)
                            {
                                continue;
                            }

                            if (targetIndex >= targetEnd)
                            {
                                break;
                            }

                            int previousLength;
                            previous.TryGetValue(targetIndex - 1, out previousLength);
                            // A run ending at this pair extends the run ending one step earlier in
                            // both strings, or starts at 1; subtracting its length recovers where
                            // the best run begins.
                            int length = current[targetIndex] = previousLength + 1;
                            if (length > bestSize)
                            {
                                bestCandidate = candidateIndex - length + 1;
                                bestTarget = targetIndex - length + 1;
                                bestSize = length;
                            }
                        }
                    }

                    previous = current;
                }

                // A pair of ranges with no common character adds nothing and queues nothing.
                if (bestSize == 0)
                {
                    continue;
                }

                total += bestSize;
                // Side ranges are queued only when both sides are non-empty, because a one-sided
                // range cannot hold a common run.
                if (candidateStart < bestCandidate && targetStart < bestTarget)
                {
                    pending.Push(new int[] { candidateStart, bestCandidate, targetStart, bestTarget });
                }

                if (bestCandidate + bestSize < candidateEnd && bestTarget + bestSize < targetEnd)
                {
                    pending.Push(new int[] { bestCandidate + bestSize, candidateEnd, bestTarget + bestSize, targetEnd });
                }
            }

            return total;
        }

        /// <summary>
        /// Reads the words as a channel number of at most four digits: digits and number words
        /// are written one after another, a tens word followed by a digit word adds up, and a
        /// hundreds word makes the whole sequence read as a spoken number.
        /// </summary>
        private static string ParseChannelNumber(List<string> tokens)
        {
            // Three string-table words are removed wherever they occur before the count check,
            // which then allows one to six remaining words; one of them is also a droppable
            // suffix.
            List<string> words = tokens.FindAll(token => token != StringTable.GetString391() && token != StringTable.GetString1103() && token != StringTable.GetString1104());
            if (words.Count == 0 || words.Count > 6)
            {
                return null;
            }

            // In the hundreds branch every word must be a digit, teen or tens word, and each
            // hundreds word multiplies the running total by 100: words for 1, the hundreds word,
            // 20 and 5 give (1*100)+20+5 = 125. Numerals are rejected in this branch.
            if (words.Contains(StringTable.GetString345()))
            {
                long total = 0;
                foreach (string word in words)
                {
                    if (word == StringTable.GetString345())
                    {
                        total *= 100;
                        continue;
                    }

                    int value;
                    if (!DigitWords.TryGetValue(word, out value) && !TeenWords.TryGetValue(word, out value) && !TensWords.TryGetValue(word, out value))
                    {
                        return null;
                    }

                    total += value;
                }

                // The total must lie between 1 and 9999; a hundreds word alone gives 0 and
                // therefore null.
                return total > 0 && total < 10000 ? total.ToString() : null;
            }

            // Without a hundreds word, the pieces are concatenated: words for 2, 0 and 6 give 206,
            // 5 then 12 give 512, and 20 followed by the word for 0 does not combine, giving 200.
            StringBuilder builder = new StringBuilder();
            for (int index = 0; index < words.Count; index++)
            {
                string word = words[index];
                if (IsDigits(word))
                {
                    builder.Append(word);
                    continue;
                }

                int number;
                // A tens word followed by a nonzero digit word is written as their sum, so 20 and
                // 5 give 25, and the digit word is consumed.
                if (TensWords.TryGetValue(word, out number) && index + 1 < words.Count
                    && DigitWords.TryGetValue(words[index + 1], out int digit) && digit > 0)
                {
                    builder.Append(number + digit);
                    index++;
                    continue;
                }

                if (!TensWords.TryGetValue(word, out number) && !TeenWords.TryGetValue(word, out number)
                    && !DigitWords.TryGetValue(word, out number))
                {
                    return null;
                }

                builder.Append(number);
            }

            // Leading zeros are dropped, and one to four digits must remain; all-zero input gives
            // an empty string and null, and numerals of any length are accepted in the loop, so
            // this check is what caps them.
            string result = builder.ToString().TrimStart('0');
            return result.Length > 0 && result.Length <= 4 ? result : null;
        }

        // Drops leading filler phrases and trailing filler words, as long as words remain.
        private static List<string> StripFillerWords(List<string> tokens)
        {
            // Each pass removes at most one leading phrase and the trailing word, and passes
            // repeat until nothing changes, so stacked fillers are peeled off one after another;
            // when nothing is stripped, the input list itself is returned.
            bool changed = true;
            while (changed && tokens.Count > 0)
            {
                changed = false;
                foreach (string[] phrase in LeadingPhrases)
                {
                    // A phrase is removed only when at least one word would remain, so a request
                    // made only of a filler phrase is kept as it is.
                    if (tokens.Count > phrase.Length && HasPrefix(tokens, phrase))
                    {
                        tokens = tokens.GetRange(phrase.Length, tokens.Count - phrase.Length);
                        changed = true;
                        break;
                    }
                }

                foreach (string word in TrailingWords)
                {
                    // The trailing word is likewise kept when it is the only word left.
                    if (tokens.Count > 1 && tokens[tokens.Count - 1] == word)
                    {
                        tokens = tokens.GetRange(0, tokens.Count - 1);
                        changed = true;
                    }
                }
            }

            return tokens;
        }

        /// <summary>
        /// Collapses runs of the same token into one while keeping order: A A B A becomes A B A.
        /// </summary>
        private static List<string> RemoveRepeats(List<string> tokens)
        {
            List<string> result = new List<string>();
            foreach (string token in tokens)
            {
                if (result.Count == 0 || result[result.Count - 1] != token)
                {
                    result.Add(token);
                }
            }

            return result;
        }

        /// <summary>
        /// The spelling as the lookup sees it: upper-cased tokens without filler words.
        /// </summary>
        internal static string NormalizeName(string name)
        {
            // Null counts as empty; repeated words are not collapsed here, and tokens are joined
            // with the same separator LookupTokens uses.
            return string.Join(StringTable.GetString53(), StripFillerWords(Tokenize((name ?? string.Empty).ToUpperInvariant())).ToArray());
        }

        // Letters and digits only, upper-cased.
        internal static string KeepAlphanumeric(string text)
        {
            // Only ASCII A–Z and 0–9 survive the invariant upper-casing, so accented letters,
            // spaces and punctuation are dropped; text must not be null.
            StringBuilder builder = new StringBuilder(text.Length);
            string upper = text.ToUpperInvariant();
            foreach (char character in upper)
            {
                if ((character >= 'A' && character <= 'Z') || (character >= '0' && character <= '9'))
                {
                    builder.Append(character);
                }
            }

            return builder.ToString();
        }

        private static string StripHdSuffix(string id)
        {
            string key = KeepAlphanumeric(id);
            // Works on the letters-and-digits form and cuts the last two characters when it ends
            // with the suffix IsHighDefinition tests on ids; an id made only of that suffix gives
            // an empty string.
            return key.EndsWith(StringTable.GetString335(), StringComparison.Ordinal)
                ? key.Substring(0, key.Length - 2)
                : key;
        }

        /// <summary>
        /// Each TokenPattern match becomes one token, and text between matches is discarded.
        /// </summary>
        private static List<string> Tokenize(string text)
        {
            List<string> tokens = new List<string>();
            foreach (Match match in TokenPattern.Matches(text))
            {
                tokens.Add(match.Value);
            }

            return tokens;
        }

        /// <summary>
        /// Compares ordinally, element by element; lists of different length are unequal.
        /// </summary>
        private static bool SequenceEquals(List<string> first, List<string> second)
        {
            if (first.Count != second.Count)
            {
                return false;
            }

            for (int index = 0; index < first.Count; index++)
            {
                if (first[index] != second[index])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Expects tokens to hold at least prefix.Length items, which StripFillerWords checks
        /// before calling.
        /// </summary>
        private static bool HasPrefix(List<string> tokens, string[] prefix)
        {
            for (int index = 0; index < prefix.Length; index++)
            {
                if (tokens[index] != prefix[index])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only ASCII digits count, and an empty token is not a number.
        /// </summary>
        private static bool IsDigits(string text)
        {
            if (text.Length == 0)
            {
                return false;
            }

            foreach (char character in text)
            {
                if (character < '0' || character > '9')
                {
                    return false;
                }
            }

            return true;
        }

        private static string[][] SplitPhrases(params string[] phrases)
        {
            string[][] result = new string[phrases.Length][];
            for (int index = 0; index < phrases.Length; index++)
            {
                // Each phrase is split on single spaces so that it can be compared word by word
                // with the tokens of a request.
                result[index] = phrases[index].Split(' ');
            }

            return result;
        }

        private static string GetField(List<string> fields, int index)
        {
            // A row shorter than the header yields an empty field instead of an error, and values
            // are trimmed, so such a row can fall under the empty name or id skip.
            return index < fields.Count ? fields[index].Trim() : string.Empty;
        }

        // Quotes enclose a field that holds commas; a doubled quote inside them is a literal quote.
        private static List<string> ParseCsvLine(string line)
        {
            // A quote opens a quoted section only at the start of a field and is an ordinary
            // character anywhere else; characters after the closing quote join the same field, so
            // "ab"c reads as abc. An empty line gives one empty field, and a quoted field cannot
            // span lines because the caller reads one line at a time.
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool inQuotes = false;
            bool atFieldStart = true;
            for (int index = 0; index < line.Length; index++)
            {
                char character = line[index];
                if (inQuotes)
                {
                    if (character != '"')
                    {
                        field.Append(character);
                    }
                    else if (index + 1 < line.Length && line[index + 1] == '"')
                    {
                        field.Append('"');
                        index++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else if (character == ',')
                {
                    fields.Add(field.ToString());
                    field.Length = 0;
                    atFieldStart = true;
                    continue;
                }
                else if (character == '"' && atFieldStart)
                {
                    inQuotes = true;
                }
                else
                {
                    field.Append(character);
                }

                // Every character except a field-ending comma clears atFieldStart, so a space
                // before a quote makes that quote literal.
                atFieldStart = false;
            }

            // The last field is added after the loop, so a line yields one more field than it has
            // commas outside quotes.
            fields.Add(field.ToString());
            return fields;
        }
    }
}
