// Stand-in for the game's input layer (ZInput): buttons by name (Attack, Remove, BuildMenu,
// JoyButtonB), keys and the mouse wheel, read from a state that the host sets between frames.
//
// Frames: a press set before a frame is "down" in the first frame that reads input after it
// (every frame reads: the Menu reads Escape), and only in that frame. A pressed button stays
// held until Release. A wheel turn lasts one frame the same way.
using System.Collections.Generic;
using UnityEngine;

public static class ZInput
{
    // A press waiting for the next frame that reads input.
    private const int Pending = -1;

    private static readonly HashSet<string> s_held = new HashSet<string>();
    private static readonly Dictionary<string, int> s_buttonDown = new Dictionary<string, int>();
    private static readonly Dictionary<KeyCode, int> s_keyDown = new Dictionary<KeyCode, int>();
    private static float s_wheel;
    private static int s_wheelFrame = int.MinValue;
    private static int s_frame = int.MinValue;

    // ---- what the host sets ----

    // Presses a button: down in the next frame, held until Release.
    public static void Press(string button)
    {
        s_held.Add(button);
        s_buttonDown[button] = Pending;
    }

    public static void Release(string button)
    {
        s_held.Remove(button);
    }

    // Presses a key for the next frame.
    public static void PressKey(KeyCode key)
    {
        s_keyDown[key] = Pending;
    }

    // Turns the mouse wheel for the next frame (positive: up).
    public static void Scroll(float amount)
    {
        s_wheel = amount;
        s_wheelFrame = Pending;
    }

    // Lets go of everything.
    public static void Reset()
    {
        s_held.Clear();
        s_buttonDown.Clear();
        s_keyDown.Clear();
        s_wheel = 0f;
        s_wheelFrame = int.MinValue;
    }

    // ---- what the game reads ----

    public static bool GetButton(string name)
    {
        return s_held.Contains(name);
    }

    public static bool GetButtonDown(string name)
    {
        Sync();
        return s_buttonDown.TryGetValue(name, out int frame) && frame == s_frame;
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true)
    {
        Sync();
        return s_keyDown.TryGetValue(key, out int frame) && frame == s_frame;
    }

    public static float GetMouseScrollWheel()
    {
        Sync();
        return s_wheelFrame == s_frame ? s_wheel : 0f;
    }

    // On the first read of a frame, pending presses become this frame's.
    private static void Sync()
    {
        if (s_frame == Time.frameCount)
        {
            return;
        }
        s_frame = Time.frameCount;
        foreach (string button in new List<string>(s_buttonDown.Keys))
        {
            if (s_buttonDown[button] == Pending)
            {
                s_buttonDown[button] = s_frame;
            }
        }
        foreach (KeyCode key in new List<KeyCode>(s_keyDown.Keys))
        {
            if (s_keyDown[key] == Pending)
            {
                s_keyDown[key] = s_frame;
            }
        }
        if (s_wheelFrame == Pending)
        {
            s_wheelFrame = s_frame;
        }
    }
}
