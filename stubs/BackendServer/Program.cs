// Stand-in for the ObtaRix backend server. Start: dotnet run --project stubs/BackendServer -- --urls http://127.0.0.1:15001
ObtaRix.BackendServer.BackendServer.Create(args).Run();
