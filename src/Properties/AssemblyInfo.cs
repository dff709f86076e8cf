using MelonLoader;

[assembly: MelonInfo(typeof(lumod.Main), lumod.Main.Name, lumod.Main.Version, lumod.Main.Author, lumod.Main.DownloadLink)]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]
