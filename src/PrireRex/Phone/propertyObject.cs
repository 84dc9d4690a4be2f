/*
 * Wraps one deferred call to a public static SipUA method, stored as a name and an argument array,
 * which AmsipSound's polling thread invokes through reflection.
 */
using System;
using System.Reflection;
using PrireRex;
using PrireRex.Amsip;

namespace PrireRex.Phone
{
    internal struct propertyObject
    {
        private static Type type = typeof(SipUA);

        private bool alreadyRan;

        public string Name;
        public Object[] Parameters;

        public propertyObject(string name, object[] parameters)
        {
            this.Name = name;
            this.Parameters = parameters;
            this.alreadyRan = false;
        }

        public void Run()
        {
            // The guard covers repeated Run on the same value; a copied struct carries its own
            // flag.
            if (alreadyRan)
            {
                return;
            }
            alreadyRan = true;
            try
            {
                // A name with no public static match is skipped silently; lookup or invocation
                // exceptions are logged, not rethrown.
                MethodInfo method = type.GetMethod(this.Name, BindingFlags.Static | BindingFlags.Public);
                if (method != null)
                {
                    method.Invoke(null, Parameters);
                }
            }
            catch (Exception ex)
            {
                TraceLog.WriteLine(LogMessageType.Error, "AmsipSound.propertyThread", Environment.StackTrace, ex);
            }
        }
    }
}
