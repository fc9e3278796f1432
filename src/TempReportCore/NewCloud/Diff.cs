/*
 * Computes and applies a structural difference between two objects through their Json.NET form.
 * Compare turns both objects into JObjects and walks them. Properties missing from the second go
 * into robj, new or changed leaf values (whole arrays included) into me, and changed nested
 * objects into diff, recursively. Merge turns a source object into a JObject, applies me, then
 * diff, then the robj removals, and converts the result back to T.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TempReportCore.NewCloud
{
    public class Diff
    {
        /// <summary>
        /// Property name to new JToken value; the key "" stands for replacing the whole object.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, object> me { get; set; }

        /// <summary>
        /// Per-property diffs for properties that hold nested objects.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, Diff> diff { get; set; }

        /// <summary>
        /// Names of properties to remove.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> robj { get; set; }

        /// <summary>
        /// Returns null when nothing differs, since r is created only at the first difference.
        /// Example: obj1 {a:1,b:2,c:{x:1},d:0} and obj2 {a:1,b:3,c:{x:2}} give robj ["d"], me {b:3}
        /// and diff {c:{me:{x:2}}}.
        /// </summary>
        static Diff Compare(JObject obj1, JObject obj2)
        {
            Diff r = null;
            if (obj1 == null && obj2 == null)
            {
                return null;
            }
            else if (obj1 != null && obj2 == null)
            {
                r = new Diff();
                r.me = new Dictionary<string, object>();
                r.me.Add("", obj2);
                return r;
            }
            else if (obj1 == null && obj2 != null)
            {
                // A new object with nothing before is stored whole under the "" key, which _Merge
                // treats as replacing the object.
                r = new Diff();
                r.me = new Dictionary<string, object>();
                r.me.Add("", obj2);
                return r;
            }
            else
            {
                // Each key of obj1 absent from obj2 is recorded in robj; key comparison is ordinal
                // and case-sensitive.
                foreach (var p in obj1)
                {
                    bool found = false;
                    foreach (var q in obj2)
                    {
                        if (p.Key == q.Key)
                        {
                            found = true;
                        }
                    }
                    if (!found)
                    {
                        if (r == null)
                        {
                            r = new Diff();
                        }
                        if (r.robj == null)
                        {
                            r.robj = new List<string>();
                        }
                        r.robj.Add(p.Key);
                    }
                }
                foreach (var pair in obj2)
                {
                    var token = pair.Value;
                    // The JObject indexer gives null for a key obj1 lacks, so a null pposition
                    // means the property is new.
                    var pposition = obj1[pair.Key];
                    // Arrays are compared as whole tokens, so any change stores the complete new
                    // array.
                    if (token.Type == JTokenType.Integer || token.Type == JTokenType.Boolean || 
                        token.Type == JTokenType.Float || token.Type == JTokenType.Date || token.Type == JTokenType.String || token.Type == JTokenType.Array)
                    {
                        if (pposition == null)
                        {
                            if (r == null)
                            {
                                r = new Diff();
                            }
                            if (r.me == null)
                            {
                                r.me = new Dictionary<string, object>();
                            }
                            r.me.Add(pair.Key, token);
                        }
                        else if (pposition.Type == JTokenType.Null)
                        {
                            if (r == null)
                            {
                                r = new Diff();
                            }
                            if (r.me == null)
                            {
                                r.me = new Dictionary<string, object>();
                            }
                            r.me.Add(pair.Key, token);
                        }
                        else
                        {
                            // A changed token type, such as Integer 1 becoming Float 1.5, throws
                            // here instead of being recorded.
                            if (pposition.Type != token.Type)
                            {
                                throw new NotImplementedException();
                            }
                            if (!JToken.DeepEquals(pposition, token))
                            {
                                if (r == null)
                                {
                                    r = new Diff();
                                }
                                if (r.me == null)
                                {
                                    r.me = new Dictionary<string, object>();
                                }
                                r.me.Add(pair.Key, token);
                            }
                        }
                    }
                    else if (token.Type == JTokenType.Null)
                    {
                        if (pposition == null)
                        {
                            if (r == null)
                            {
                                r = new Diff();
                            }
                            if (r.me == null)
                            {
                                r.me = new Dictionary<string, object>();
                            }
                            r.me.Add(pair.Key, token);
                        }
                        else if (pposition.Type != JTokenType.Null && pposition.Type != JTokenType.Null)
                        {
                            if (r == null)
                            {
                                r = new Diff();
                            }
                            if (r.me == null)
                            {
                                r.me = new Dictionary<string, object>();
                            }
                            r.me.Add(pair.Key, token);
                        }
                    }
                    else if (token.Type == JTokenType.Object)
                    {
                        // pposition as JObject is null when the old property was missing, so the
                        // nested result is a whole-object "" replacement.
                        var pairr = Compare(pposition as JObject, token as JObject);
                        if (pairr != null)
                        {
                            if (r == null)
                            {
                                r = new Diff();
                            }
                            if (r.diff == null)
                            {
                                r.diff = new Dictionary<string, Diff>();
                            }
                            r.diff[pair.Key] = pairr;
                        }
                    }
                    else
                    {
                        // Any other token type stops the comparison with an exception.
                        throw new Exception("Unsupported type " + token.Type);
                    }
                }
                return r;
            }
        }

        /// <summary>
        /// Round-trips each object through JSON, so any serializable type can be compared; a null
        /// argument stays a null JObject.
        /// </summary>
        public static Diff Compare(object obj1, object obj2)
        {
            JObject profile1 = null;
            if (obj1 != null)
            {
                profile1 = JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(obj1));
            }
            JObject profile2 = null;
            if (obj2 != null)
            {
                profile2 = JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(obj2));
            }
            return Compare(profile1, profile2);
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// With a null diff, the result is just a JSON-copied sourceObj.
        /// </summary>
        public static T Merge<T>(T sourceObj, Diff diff)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(_Merge(JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(sourceObj)), diff)));
        }

        /// <summary>
        /// Works on a deep clone, so profile1 stays unchanged. me runs first, so an "" replacement
        /// happens before nested diffs and removals apply to the new object.
        /// </summary>
        private static JObject _Merge(JObject profile1, Diff diff)
        {
            JObject rr = null;
            if (profile1 != null)
            {
                rr = (JObject)(profile1.DeepClone());
            }
            if (diff?.me != null)
            {
                foreach (var p in diff.me)
                {
                    if (p.Key == "")
                    {
                        rr = (JObject)p.Value;
                    }
                    else
                    {
                        rr[p.Key] = (JToken)p.Value;
                    }
                }
            }
            if (diff?.diff != null)
            {
                foreach (var p in diff.diff)
                {
                    // A missing or non-object property gives null here, and the nested _Merge then
                    // builds the object from its own "" entry.
                    var t = _Merge((rr[p.Key] as JObject), p.Value);
                    rr[p.Key] = t;
                }
            }
            if (diff?.robj != null)
            {
                foreach (var p in diff.robj)
                {
                    rr.Remove(p);
                }
            }
            return rr;
        }

        /// <summary>
        /// Copies source by serializing it and deserializing into the given runtime type, then
        /// casts to T; a null source returns default(T).
        /// </summary>
        public static T CloneJson<T>(T source, Type type)
        {
            // Don't serialize a null object, simply return the default for that object
            if (Object.ReferenceEquals(source, null))
            {
                return default(T);
            }

            return (T)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(source), type);
        }
    }
}
