/*
 * Parses an object path string into a list of steps, one for each slash-separated segment, each
 * with its bound, its conditions and an optional index. The constructor walks the string once with
 * a single cursor. Bracketed predicates go to AddPredicate, which builds each condition through
 * MakeCondition. A syntax error or an unknown selector throws InvalidPathException, so no selector
 * is constructed from a path that fails to parse.
 */
using System.Collections.Generic;
using System.Linq;

namespace Nornenor.ZalviBex.Server.Utils
{
    /// <summary>
    /// One step of an object path: what it is bound to (DirectChild, Descendant or Parent), the
    /// conditions the object must meet, and the index among the matches when one is given.
    /// </summary>
    public class BoundCondition
    {
        public string Bound;
        public List<Condition> Conditions = new List<Condition>();
        public int? Index;
    }

    /// <summary>
    /// Selector is name, tag, layer, component, id or text; Contains asks for a substring match.
    /// </summary>
    public class Condition
    {
        public string Selector;
        public string Value;
        public bool Contains;
    }

    /// <summary>
    /// Reads paths such as //Canvas/Panel[@tag=UI][contains(@name,Btn)][1], /*/.. into one
    /// BoundCondition per step.
    /// </summary>
    public class PathSelector
    {
        private static readonly string[] Selectors = { "name", "tag", "layer", "component", "id", "text" };

        public List<BoundCondition> BoundConditions { get; } = new List<BoundCondition>();

        public PathSelector(string path)
        {
            if (string.IsNullOrEmpty(path) || path[0] != '/')
            {
                throw new InvalidPathException("Path must start with / or //: '" + path + "'");
            }
            int i = 0;
            while (i < path.Length)
            {
                // Each pass starts on a '/', which i++ skips; a second '/' right after it makes
                // the step a descendant.
                BoundCondition step = new BoundCondition { Bound = "DirectChild" };
                i++;
                if (i < path.Length && path[i] == '/')
                {
                    step.Bound = "Descendant";
                    i++;
                }
                int start = i;
                // The name runs until the next '/' or '['; in /Canvas[@tag=UI] it is Canvas.
                while (i < path.Length && path[i] != '/' && path[i] != '[')
                {
                    i++;
                }
                string name = path.Substring(start, i - start);
                // An empty name comes from a trailing slash as in '/Canvas/', from '///', or from
                // a bracket right after the slash.
                if (name.Length == 0)
                {
                    throw new InvalidPathException("Missing object name at position " + start + " in '" + path + "'");
                }
                // '..' means the parent only after a single slash; '//..' stays a descendant step
                // whose name condition is '..'.
                if (name == ".." && step.Bound == "DirectChild")
                {
                    step.Bound = "Parent";
                }
                else if (name != "*")
                {
                    // '*' adds no name condition, so it matches any object at that bound.
                    step.Conditions.Add(MakeCondition("name", name, false));
                }
                while (i < path.Length && path[i] == '[')
                {
                    // A predicate ends at the first ']' after it, so a value holding ']' is cut
                    // there.
                    int end = path.IndexOf(']', i);
                    if (end < 0)
                    {
                        throw new InvalidPathException("Missing ] in '" + path + "'");
                    }
                    AddPredicate(step, path.Substring(i + 1, end - i - 1));
                    i = end + 1;
                }
                // Only '/' or the end of the path may follow the predicates; /A[1]B throws here.
                if (i < path.Length && path[i] != '/')
                {
                    throw new InvalidPathException("Expected / after ] at position " + i + " in '" + path + "'");
                }
                BoundConditions.Add(step);
            }
        }

        private static void AddPredicate(BoundCondition step, string predicate)
        {
            if (predicate.StartsWith("contains(") && predicate.EndsWith(")"))
            {
                // 9 is the length of 'contains(' and the extra 1 drops ')'; for
                // 'contains(@name,Btn)' (19 characters) this gives '@name,Btn'. Splitting at the
                // first comma only lets the value hold commas.
                string[] parts = predicate.Substring(9, predicate.Length - 10).Split(new[] { ',' }, 2);
                if (parts.Length != 2 || !parts[0].Trim().StartsWith("@"))
                {
                    throw new InvalidPathException("Expected contains(@selector,value) in [" + predicate + "]");
                }
                step.Conditions.Add(MakeCondition(parts[0].Trim().Substring(1), parts[1].Trim(), true));
            }
            else if (predicate.StartsWith("@"))
            {
                // For @tag=UI the selector is the text between '@' and the first '=', and the
                // value is everything after it, untrimmed.
                int equals = predicate.IndexOf('=');
                if (equals < 0)
                {
                    throw new InvalidPathException("Expected @selector=value in [" + predicate + "]");
                }
                step.Conditions.Add(MakeCondition(predicate.Substring(1, equals - 1), predicate.Substring(equals + 1), false));
            }
            else if (int.TryParse(predicate, out int index) && step.Index == null)
            {
                // Only the first numeric predicate sets the index; a second one falls through to
                // the error below.
                step.Index = index;
            }
            else
            {
                throw new InvalidPathException("Invalid index or condition [" + predicate + "]");
            }
        }

        private static Condition MakeCondition(string selector, string value, bool contains)
        {
            if (!Selectors.Contains(selector))
            {
                throw new InvalidPathException("Unknown selector @" + selector);
            }
            return new Condition { Selector = selector, Value = value, Contains = contains };
        }
    }
}
