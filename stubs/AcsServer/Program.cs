// Stand-in for the ACS server: see AcsStandIn.cs.
await AcsServer.AcsStandIn.Build(args).RunAsync();
