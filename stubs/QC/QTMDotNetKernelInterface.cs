// Stand-in for the test host's attributes: mark a class whose public methods are test steps, and
// name a step's arguments.
using System;

namespace QC.QTMDotNetKernelInterface
{
    [AttributeUsage(AttributeTargets.Class)]
    public class QTMTestClassAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class QTMParameterAttribute : Attribute
    {
        public string ArgumentName { get; set; }
    }
}
