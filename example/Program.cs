// The example host: a small world with the mod loaded, one line of standard input a frame.
System.Console.WriteLine("[host] " + World.Help);
var world = new World(BepInEx.Paths.ConfigPath);
string line;
while ((line = System.Console.ReadLine()) != null) world.Run(line.Trim());
