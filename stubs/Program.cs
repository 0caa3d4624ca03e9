// Starts the stand-in TalroLin server (see StubServer.cs) on http://127.0.0.1:5180, or on --urls.
TalroLin.Stub.StubServer.Create(args).Run();
