// The host program: Rhino's part. Starts a document, loads the BrabeVik plug-in and reads Rhino's command line from stdin.
using Rhino.Runtime;

HostCommandLine.Start();
HostCommandLine.LoadPlugIn(typeof(BrabeVik.BrabeVikPlugIn).Assembly);
HostCommandLine.Pump();
HostCommandLine.Run();
