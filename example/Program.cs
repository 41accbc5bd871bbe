// The start: does the loader's and the game's part briefly, then plays as a player would. Every
// line it prints comes from the plugin's work (messages shown, hover texts, calls sent, chests).
using System.IO;
using System.Linq;
using CyvaRen;
using UnityEngine;
using Out = System.Console;

Application.persistentDataPath = Path.GetFullPath(".root");
Directory.CreateDirectory(Application.persistentDataPath);

// The loader adds the plugin to its manager object.
var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<Plugin>();

// The game starts a listen-host world.
var main = new GameObject("_GameMain");
main.AddComponent<Game>();
main.AddComponent<ObjectDB>();
main.AddComponent<MessageHud>();
main.AddComponent<MaterialMan>();
ZNet.m_isServer = true;
ZNet.m_isDedicated = false;
ZNet.m_worldName = "Example";
var scene = new GameObject("_ZNetScene").AddComponent<ZNetScene>();
new GameObject("_ZNet").AddComponent<ZNet>();
var player = new GameObject("Player").AddComponent<Player>();
player.transform.position = new Vector3(0f, 0f, -3f);

var smelter = GameContent.Spawn("smelter", Vector3.zero);
var chestA = GameContent.Spawn("piece_chest_wood", new Vector3(4f, 0f, 0f));
var chestB = GameContent.Spawn("piece_chest_wood", new Vector3(-4f, 0f, 0f));
Frame.Run(1f);

var sent = 0;
void Click(ZNetView target, KeyCode button)
{
    player.m_hovering = target.gameObject;
    Input.Hold(KeyCode.LeftAlt);
    Input.Press(button);
    Frame.Step(0.1f);
    Input.Release(button, KeyCode.LeftAlt);
    Frame.Run(0.5f);
}
// The game asks for the hover text every frame; the first one asks the server for the counts.
void Hover(string what, System.Func<string> text)
{
    text();
    Frame.Step(0.1f);
    Out.WriteLine($"-- hover {what}:\n{text()}\n--");
}
void Calls()
{
    var calls = ZRoutedRpc.instance.m_sent;
    foreach (var call in calls.Skip(sent).Where(c => c.Object == smelter.GetZDO().m_uid)) Out.WriteLine("RPC to smelter: " + call);
    sent = calls.Count;
}
void Chests() => Out.WriteLine($"chest A: {GameContent.Contents(chestA.GetZDO())}\nchest B: {GameContent.Contents(chestB.GetZDO())}");

Out.WriteLine("== Alt+LMB smelter, Alt+LMB chest A (input)");
Click(smelter, KeyCode.Mouse0);
Click(chestA, KeyCode.Mouse0);
Out.WriteLine("== Alt+RMB smelter, Alt+RMB chest B (output)");
Click(smelter, KeyCode.Mouse1);
Click(chestB, KeyCode.Mouse1);
player.m_hovering = smelter.gameObject;
Frame.Run(0.5f);
Hover("smelter", smelter.GetComponent<Smelter>().m_addOreSwitch.GetHoverText);
Hover("chest A", chestA.GetComponent<Container>().GetHoverText);

Out.WriteLine("== CopperOre x10 and Coal x20 into chest A");
GameContent.Put(chestA.GetZDO(), "CopperOre", 10);
GameContent.Put(chestA.GetZDO(), "Coal", 20);
Chests();
Frame.Run(12f);
Calls();
Chests();

Out.WriteLine("== The smelter drops a Copper bar at its output point");
GameContent.Drop("Copper", 1, smelter.transform.position + new Vector3(0f, 0.5f, 1.5f));
Frame.Run(3f);
Chests();

ZNet.instance.Shutdown();
Object.Destroy(scene.gameObject);
Object.Destroy(loader);
Out.WriteLine("Link file: " + Path.Combine(Application.persistentDataPath, "worlds_local", "Example.cyvaren.txt"));
