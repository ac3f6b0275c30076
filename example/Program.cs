// The example host: does the game's part. It loads the plugins from its own folder through the
// stand-in BepInEx loader, which starts BaldiPlus after DawnLib and InputUtils.
using System;
using BepInEx;
using BepInEx.Bootstrap;

Console.WriteLine("Config folder: " + Paths.ConfigPath);
Chainloader.Start(AppContext.BaseDirectory);
