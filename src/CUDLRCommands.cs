/*
 * Registers a "demo mode" console command that destroys every object tagged DebugChrome; destroyed
 * objects are not brought back.
 */
using UnityEngine;

static class CUDLRCommands {
    [CUDLR.Command("demo mode", "remove debug chrome. no undo.", true)]
    public static void DemoMode() {


        GameObject[] chromes = GameObject.FindGameObjectsWithTag("DebugChrome");
        foreach(var chrome in chromes) {
            Debug.Log("destroying " + chrome.name + "...");
            GameObject.Destroy(chrome);
        }
    }
}
