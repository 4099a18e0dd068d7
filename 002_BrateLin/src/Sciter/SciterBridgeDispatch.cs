/*
 * Runs public instance methods of a bridge object by name, with arguments given as a flat JSON
 * array, and always returns a string to the caller. Invoke parses the array with ParseArgs, picks
 * an overload with ResolveMethod, converts each value to its parameter type with Coerce, and then
 * reflects the call. Results come back as the raw string or invariant-culture text; void and null
 * results become empty strings. Failures never throw out of Invoke: they come back as a one-field
 * JSON object such as {"error":"no method"}. The target's type is read once in the constructor and
 * reused for every lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace MisaTro.AntiMalware.Sciter
{
    /// <summary>Invokes public methods on BrateLin <c>Bridge</c> with JSON array arguments.</summary>
    internal sealed class SciterBridgeDispatch
    {
        /// <summary>
        /// Bridge instance that receives every call; set once and never replaced.
        /// </summary>
        private readonly object _bridge;
        /// <summary>
        /// Runtime type of the bridge, cached so each lookup skips GetType.
        /// </summary>
        private readonly Type _type;

        public object BridgeObj { get { return _bridge; } }

        /// <summary>
        /// Rejects null so Invoke never has to check the target.
        /// </summary>
        public SciterBridgeDispatch(object bridge)
        {
            if (bridge == null) throw new ArgumentNullException("bridge");
            _bridge = bridge;
            _type = bridge.GetType();
        }

        /// <summary>
        /// Returns the method's result as a string, "" for void or null, or an error JSON object;
        /// exceptions are caught here and never reach the caller.
        /// </summary>
        public string Invoke(string method, string argsJson)
        {
            if (string.IsNullOrEmpty(method)) return Err("no method");
            try
            {
                // Missing, blank or non-array input yields zero arguments, which still reaches
                // methods that take no parameters.
                object[] raw = ParseArgs(argsJson);
                // Name matching ignores case, so "getstatus" finds GetStatus.
                MethodInfo mi = ResolveMethod(method, raw.Length);
                if (mi == null) return Err("no such Bridge method: " + method);
                // Pads or converts the parsed values to match the chosen method exactly, because
                // MethodInfo.Invoke requires one argument per parameter.
                object[] boxed = Coerce(mi.GetParameters(), raw);
                object r = mi.Invoke(_bridge, boxed);
                // A method returning void gives null from Invoke, so both cases collapse to an
                // empty string.
                if (mi.ReturnType == typeof(void) || r == null) return "";
                if (r is string) return (string)r;
                // Async bridge methods — block until they complete.
                if (r is System.Threading.Tasks.Task task)
                {
                    // Blocks the calling thread until the task finishes; a faulted task rethrows
                    // its own exception here, and the general catch below reports it.
                    task.GetAwaiter().GetResult();
                    Type rt = mi.ReturnType;
                    // Only Task<T> has a Result to read; a plain Task falls through and returns
                    // "".
                    if (rt.IsGenericType && rt.GetGenericTypeDefinition() == typeof(System.Threading.Tasks.Task<>))
                    {
                        // Result is fetched by reflection because T is only known at run time.
                        var p = rt.GetProperty("Result");
                        object tr = p.GetValue(task);
                        if (tr == null) return "";
                        return tr is string s ? s : Convert.ToString(tr, CultureInfo.InvariantCulture);
                    }
                    return "";
                }
                return Convert.ToString(r, CultureInfo.InvariantCulture);
            }
            catch (TargetInvocationException tie)
            {
                // Reflection wraps the bridge method's own exception, so the inner message is
                // reported when there is one.
                return Err("bridge threw: " + (tie.InnerException?.Message ?? tie.Message));
            }
            catch (Exception ex)
            {
                return Err(ex.Message);
            }
        }

        /// <summary>Minimal JSON array → object[] (strings, numbers, booleans, null).</summary>
        private static object[] ParseArgs(string argsJson)
        {
            // Supports only a flat array of scalars; anything that does not start with '[' after
            // trimming gives an empty array.
            if (string.IsNullOrWhiteSpace(argsJson)) return Array.Empty<object>();
            string s = argsJson.Trim();
            int i = 0, n = s.Length;
            // Example: [ "a\"b", 3, 2.5, TRUE, null, x ] gives a"b, long 3, double 2.5, true, null
            // and the string "x".
            if (n == 0 || s[0] != '[') return Array.Empty<object>();
            // Skips the opening bracket; the loop below also skips separators, so extra or leading
            // commas add no elements.
            i = 1;
            var list = new List<object>();
            while (i < n)
            {
                while (i < n && (s[i] == ' ' || s[i] == ',' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n')) i++;
                if (i >= n || s[i] == ']') break;
                if (s[i] == '"')
                {
                    var sb = new StringBuilder();
                    i++;
                    while (i < n && s[i] != '"')
                    {
                        // A backslash takes the next character as an escape; any escape not listed
                        // below is appended as that character without the backslash.
                        if (s[i] == '\\' && i + 1 < n)
                        {
                            char c = s[i + 1];
                            switch (c)
                            {
                                case 'n': sb.Append('\n'); break;
                                case 'r': sb.Append('\r'); break;
                                case 't': sb.Append('\t'); break;
                                case '"': sb.Append('"'); break;
                                case '\\': sb.Append('\\'); break;
                                default: sb.Append(c); break;
                            }
                            i += 2;
                        }
                        else { sb.Append(s[i]); i++; }
                    }
                    // Steps past the closing quote; an unterminated string just ends at the
                    // input's end.
                    i++; // closing quote
                    list.Add(sb.ToString());
                }
                else
                {
                    // Unquoted tokens run up to the next comma or closing bracket and are then
                    // trimmed.
                    int start = i;
                    while (i < n && s[i] != ',' && s[i] != ']') i++;
                    string tok = s.Substring(start, i - start).Trim();
                    if (tok.Equals("true", StringComparison.OrdinalIgnoreCase)) list.Add(true);
                    else if (tok.Equals("false", StringComparison.OrdinalIgnoreCase)) list.Add(false);
                    else if (tok.Equals("null", StringComparison.OrdinalIgnoreCase)) list.Add(null);
                    else if (long.TryParse(tok, NumberStyles.Integer, CultureInfo.InvariantCulture, out long lv)) list.Add(lv);
                    else if (double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out double dv)) list.Add(dv);
                    else list.Add(tok);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Returns the first public instance method whose name matches case-insensitively and whose
        /// parameter count equals argc; otherwise it falls back to the first name match found.
        /// </summary>
        private MethodInfo ResolveMethod(string name, int argc)
        {
            MethodInfo same = null;
            foreach (var m in _type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                var ps = m.GetParameters();
                if (ps.Length == argc) return m;
                if (same == null) same = m;
            }
            // Every branch here returns the fallback, so a count mismatch still yields a method
            // and Coerce pads or drops arguments to fit it.
            return argc == 0 ? same : (same != null && argc > 0 ? same : null);
        }

        /// <summary>
        /// Builds exactly one value per parameter: surplus raw values are ignored, and missing or
        /// null values become default(T) for value types and null for reference types.
        /// </summary>
        private static object[] Coerce(ParameterInfo[] ps, object[] raw)
        {
            var outArr = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                Type pt = ps[i].ParameterType;
                // Example: a method (string, int) called with ["x"] receives "x" and 0.
                if (i >= raw.Length || raw[i] == null)
                {
                    outArr[i] = pt.IsValueType ? Activator.CreateInstance(pt) : null;
                    continue;
                }
                try
                {
                    // Strings take any scalar through invariant text, so long 5 becomes "5"; enums
                    // are built from the number's Int64 value.
                    if (pt == typeof(string)) outArr[i] = Convert.ToString(raw[i], CultureInfo.InvariantCulture);
                    else if (pt == typeof(bool)) outArr[i] = ToBool(raw[i]);
                    else if (pt.IsEnum) outArr[i] = Enum.ToObject(pt, Convert.ToInt64(raw[i]));
                    else outArr[i] = Convert.ChangeType(raw[i], pt, CultureInfo.InvariantCulture);
                }
                catch
                {
                    // A value that cannot convert, such as "abc" for an int parameter, quietly
                    // becomes the default instead of failing the call.
                    outArr[i] = pt.IsValueType ? Activator.CreateInstance(pt) : null;
                }
            }
            return outArr;
        }

        /// <summary>
        /// Converts a non-bool argument to true only when its invariant text is "1" or "true" in
        /// any case; long 1 and double 1.0 both give true, while 2 gives false.
        /// </summary>
        private static bool ToBool(object v)
        {
            if (v is bool) return (bool)v;
            string s = Convert.ToString(v, CultureInfo.InvariantCulture);
            return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the error object by hand, escaping only backslashes and double quotes in the
        /// message; null becomes an empty message.
        /// </summary>
        private static string Err(string msg)
        {
            return "{\"error\":\"" + (msg ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}";
        }
    }
}
