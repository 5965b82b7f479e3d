// Stand-in for the test host's part: loads the test-step library (MESUtils.dll), creates each class
// marked [QTMTestClass], runs the steps named on the command line in order in this one process and
// prints each step's result and out values.
//
//   QTM.exe path/MESUtils.dll Step[:arg1,arg2...] ...
//
// Arguments are converted to the step's parameter types (enum values by name); out parameters are
// printed after the result.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace QTM
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: QTM.exe MESUtils.dll Step[:arg1,arg2...] ...");
                return 2;
            }
            Trace.Listeners.Add(new ConsoleTraceListener());
            Assembly library = Assembly.LoadFrom(args[0]);
            var instances = library.GetTypes()
                .Where(t => t.GetCustomAttributes(true).Any(a => a.GetType().Name == "QTMTestClassAttribute"))
                .Select(Activator.CreateInstance).ToList();

            foreach (string step in args.Skip(1))
            {
                int colon = step.IndexOf(':');
                string name = colon < 0 ? step : step.Substring(0, colon);
                string[] values = colon < 0 ? new string[0] : step.Substring(colon + 1).Split(',');
                object instance = instances.FirstOrDefault(i => i.GetType().GetMethod(name) != null);
                if (instance == null)
                {
                    Console.Error.WriteLine("no step " + name);
                    return 2;
                }
                MethodInfo method = instance.GetType().GetMethod(name);
                ParameterInfo[] parameters = method.GetParameters();
                object[] arguments = new object[parameters.Length];
                int next = 0;
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i].IsOut)
                        continue;
                    Type type = parameters[i].ParameterType;
                    string value = values[next++];
                    arguments[i] = type.IsEnum ? Enum.Parse(type, value) : Convert.ChangeType(value, type);
                }
                object result = method.Invoke(instance, arguments);
                var outs = new List<string>();
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i].IsOut)
                        outs.Add(parameters[i].Name + "=" + arguments[i]);
                }
                Console.WriteLine(name + ": " + result + (outs.Count > 0 ? " (" + string.Join(", ", outs) + ")" : ""));
            }
            return 0;
        }
    }
}
