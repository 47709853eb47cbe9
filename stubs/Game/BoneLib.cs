// Stand-in for BoneLib, the game's modding library: the local player's rig references, the game
// hooks and the BoneMenu pages. The host sets the rig, raises the hooks and presses functions.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager;
        public static Transform Head;
        public static Hand LeftHand, RightHand;
        public static BaseController LeftController, RightController;
    }

    public static class Hooking
    {
        public static Action<Avatar> OnSwitchAvatarPostfix;
        public static Action OnLevelUnloaded;
    }
}

namespace BoneLib.BoneMenu
{
    public sealed class Page
    {
        public static readonly Page Root = new Page();
        public readonly List<Page> Pages = new List<Page>();
        public readonly List<FunctionElement> Functions = new List<FunctionElement>();

        private Page() { }

        public Page CreatePage(string name, Color color)
        {
            var p = new Page();
            Pages.Add(p);
            return p;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback)
        {
            var f = new FunctionElement(name, callback);
            Functions.Add(f);
            return f;
        }
    }

    public sealed class FunctionElement
    {
        public readonly string Name;
        public readonly Action Callback;
        public FunctionElement(string name, Action callback) { Name = name; Callback = callback; }
    }
}
