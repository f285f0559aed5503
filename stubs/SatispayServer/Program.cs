// Stand-in for the Satispay payment service: starts it with its activation codes.
await SatispayServer.PaymentServer.Build(args).RunAsync();
