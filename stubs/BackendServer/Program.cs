// Stand-in for the ObtaRix backend server. Start: dotnet run --project stubs/BackendServer -- --urls http://localhost:15001
ObtaRix.BackendServer.BackendServer.Create(args).Run();
