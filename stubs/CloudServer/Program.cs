// A stand-in for the cloud server that CloudClient talks to; the real one cannot be had here.
// Run it with: dotnet run --project stubs/CloudServer -- --urls http://127.0.0.1:5080
using Privilix.Contacts.Stubs.CloudServer;

CloudServerApp.Build(args).Run();
