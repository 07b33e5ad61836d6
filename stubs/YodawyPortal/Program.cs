// Starts the Yodawy portal stand-in on the address given by --urls, e.g. --urls http://127.0.0.1:5080.
await YodawyPortal.PortalServer.Build(args).RunAsync();
