/*
 * Turns a path string into a list of steps, one BoundCondition for each "/", "//" or "/.." step,
 * by scanning left to right with a single position index. The constructor reads the bounds and
 * names and hands the text inside each bracket to ParseCondition, which picks the condition's kind
 * from its first characters. Any malformed input ends in an InvalidPathException that names the
 * path. A path that passes the first checks always adds a step on each loop pass, so a built
 * selector holds at least one step.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Nornenor.AltTester.Server.Utils
{
    /// <summary>
    /// Parses an XPath-like object path such as "//Canvas/Button[@tag=UI][0]/..": each step is "/"
    /// (children) or "//" (descendants) followed by a name or "*" and any number of conditions,
    /// [@property=value], [contains(@property,value)] or [index] (negative counts from the end), or
    /// is "/.." (the parent).
    /// </summary>
    public class PathSelector
    {
        private const string ContainsStart = "contains(";

        public List<BoundCondition> BoundConditions { get; } = new List<BoundCondition>();

        public PathSelector(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new InvalidPathException("The path is empty.");
            }
            if (path[0] != '/')
            {
                throw new InvalidPathException($"The path '{path}' does not start with / or //.");
            }
            if (path.StartsWith("/..", System.StringComparison.Ordinal))
            {
                throw new InvalidPathException($"The path '{path}' starts with /.., which has no parent to select.");
            }

            // At the top of each pass, position points at the '/' that opens the next step. For
            // "//A/..": 0 becomes 2 with Descendants, the name is "A", position 3 is '/', then the
            // ".." at 4 gives a Parent step and position 6 ends the loop with two steps.
            int position = 0;
            while (position < path.Length)
            {
                var step = new BoundCondition { Bound = Bound.Children };
                position++;
                if (position < path.Length && path[position] == '/')
                {
                    step.Bound = Bound.Descendants;
                    position++;
                }
                if (position == path.Length)
                {
                    throw new InvalidPathException($"The path '{path}' ends with {(step.Bound == Bound.Children ? "/" : "//")}.");
                }
                // The parent step is recognised only after a single '/'. "//.." therefore falls
                // through and becomes a descendant step with a Name condition of "..".
                if (step.Bound == Bound.Children && string.CompareOrdinal(path, position, "..", 0, 2) == 0)
                {
                    position += 2;
                    // "/../B" goes on to the next step, but "/..x" stops here.
                    if (position < path.Length && path[position] != '/')
                    {
                        throw new InvalidPathException($"The step /.. of the path '{path}' is followed by '{path[position]}'.");
                    }
                    step.Bound = Bound.Parent;
                    BoundConditions.Add(step);
                    continue;
                }

                // A name runs to the next '/' or '[', so any other character, even ']' or '@',
                // belongs to the name: "/A]" gives the name "A]".
                int nameEnd = path.IndexOfAny(new[] { '/', '[' }, position);
                nameEnd = nameEnd < 0 ? path.Length : nameEnd;
                string name = path.Substring(position, nameEnd - position);
                // Reached by "/[0]" or "//[@a=b]", where a bracket follows the bound directly.
                if (name.Length == 0)
                {
                    throw new InvalidPathException($"A step of the path '{path}' has no name or *.");
                }
                step.Conditions.Add(name == "*" ? new Condition { Kind = ConditionKind.Any } : new Condition { Kind = ConditionKind.Name, Name = name });
                position = nameEnd;

                // Conditions are stored in the order written, after the name or Any condition.
                while (position < path.Length && path[position] == '[')
                {
                    // The first ']' closes the bracket. A value may contain '/' but not ']': in
                    // "/X[@t=a]b]" the condition is "@t=a" and the 'b' is rejected below.
                    int close = path.IndexOf(']', position);
                    if (close < 0)
                    {
                        throw new InvalidPathException($"A bracket of the path '{path}' is not closed.");
                    }
                    step.Conditions.Add(ParseCondition(path.Substring(position + 1, close - position - 1), path));
                    position = close + 1;
                }
                // Only '/' may follow a step's brackets. For example, "/A[0]x" fails here.
                if (position < path.Length && path[position] != '/')
                {
                    throw new InvalidPathException($"The path '{path}' has '{path[position]}' after a condition; a step ends with ] or goes on with /.");
                }
                BoundConditions.Add(step);
            }
        }

        /// <summary>
        /// Decides the kind by the first character or prefix. Any text that fits no form falls
        /// through to the final throw.
        /// </summary>
        private static Condition ParseCondition(string condition, string path)
        {
            if (condition.Length == 0)
            {
                throw new InvalidPathException($"The path '{path}' has an empty bracket.");
            }
            if (condition[0] == '@')
            {
                // Splits at the first '=', so "@a=b=c" gives property "a" and value "b=c".
                // Requiring equals > 1 rejects "@=x", while "@a=" gives an empty value.
                int equals = condition.IndexOf('=');
                if (equals > 1)
                {
                    return new Condition { Kind = ConditionKind.PropertyEquals, Property = condition.Substring(1, equals - 1), Value = condition.Substring(equals + 1) };
                }
            }
            else if (condition.StartsWith(ContainsStart, System.StringComparison.Ordinal))
            {
                int comma = condition.IndexOf(',');
                // ContainsStart is 9 characters long, so index 9 must hold '@', and comma > 10
                // needs a non-empty property. For "contains(@tag,UI)" (length 17, comma at 13),
                // the property is Substring(10, 3) = "tag" and the value is Substring(14, 2) =
                // "UI". A value may hold further commas.
                if (condition.EndsWith(')') && comma > ContainsStart.Length + 1 && condition[ContainsStart.Length] == '@')
                {
                    int propertyStart = ContainsStart.Length + 1;
                    return new Condition
                    {
                        Kind = ConditionKind.Contains,
                        Property = condition.Substring(propertyStart, comma - propertyStart),
                        Value = condition.Substring(comma + 1, condition.Length - comma - 2)
                    };
                }
            }
            else if (char.IsDigit(condition[0]) || condition[0] == '-')
            {
                // "[-1]" parses to -1. A lone "-", "[1a]" or a number beyond int range such as
                // "[99999999999]" fails TryParse and throws. A leading '+' never reaches this
                // line, because only a digit or '-' enters this branch.
                if (!int.TryParse(condition, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int index))
                {
                    throw new InvalidPathException($"The index [{condition}] of the path '{path}' is no integer.");
                }
                return new Condition { Kind = ConditionKind.Index, Index = index };
            }
            // Also reached by an '@' condition without a usable '=' and by a malformed
            // contains(...).
            throw new InvalidPathException($"The condition [{condition}] of the path '{path}' is none of [@property=value], [contains(@property,value)] or [index].");
        }
    }
}
