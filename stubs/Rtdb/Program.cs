// A stand-in for Firebase RTDB + the MDM API + the speed-test host, for runs and tests on this machine.
// Run: dotnet run --project stubs/Rtdb -- --urls http://127.0.0.1:9400
RtdbStub.Build(args).Run();
