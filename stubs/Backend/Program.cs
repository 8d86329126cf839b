/*
 * Stand-in for the backend server: accounts, sign-in codes, subscription, devices, broadcasts and
 * the calls the other stand-in files add (account, support, updates) — all in memory, loopback only.
 * The sign-in code it would mail is printed on this console. Every account is unpaid: no active
 * subscription and the trial is refused; only the tests can make an account paid.
 * Start: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5077
 */
using TorvaRo.Stubs.Backend;

BackendServer.Build(args, new BackendState()).Run();
