// Stand-in for the game's main menu (FejdStartup) and its scene (MenuScene): a plain stand-in that
// lets the plug-in run.
using System.Runtime.CompilerServices;
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public class MenuScene : MonoBehaviour
{
    public Vector3 m_windDir;
    public float m_windIntensity;
}
