// Plain stand-in for the proxy template that the CAD host keeps beside its executable; the real
// proxy hands each call on to the host's runtime, which is not rebuilt here.
using System;

namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    public class %SubassemblyClassName_Proxy%
    {
        void Print(string method) { Console.WriteLine("%SubassemblyClassName_Proxy%." + method + ": %XamlFileName_Proxy%, %Version_Proxy%"); }
        public void Draw() { Print("Draw"); }
        public void GetLogicalNames() { Print("GetLogicalNames"); }
        public void GetInputParameters() { Print("GetInputParameters"); }
        public void GetOutputParameters() { Print("GetOutputParameters"); }
    }
}
