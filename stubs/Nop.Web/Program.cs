// Stand-in for the store platform's host program: starts the store with the plugin loaded.
await Nop.Web.NopHost.Build(args).RunAsync();
