// A stand-in for the BriraTec account server, which can't be had here: it keeps users, tokens, devices and
// error reports in memory (gone when it stops) and answers every account as an unpaid non-member.
// Start: dotnet run --project stubs/AccountServer -- --urls http://127.0.0.1:5199
BriraTec.Stubs.AccountServer.AccountServerApp.Create(args).Run();
