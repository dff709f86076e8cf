// Stand-in for BoneLib, BONELAB's modding library: the player (one plain rig, built once, with its body
// parts as named child objects and its cameras), notifications (one line on standard output), and BoneMenu
// pages and functions, which the host lists and presses.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; }
        public static PhysicsRig PhysicsRig { get; }
        public static ControllerRig ControllerRig { get; }
        public static Hand LeftHand { get; }
        public static Hand RightHand { get; }
        public static BaseController LeftController { get; }
        public static BaseController RightController { get; }
        public static Transform Head { get; }
        public static Transform Chest { get; }

        /// <summary>
        /// The rig is built once, on first use of Player, as this fixed tree of plain objects;
        /// BoneLib instead finds the game's rig when a level loads, so its properties are null
        /// before then.
        /// </summary>
        static Player()
        {
            RigManager = Part<RigManager>("RigManager", null);
            PhysicsRig = Part<PhysicsRig>("PhysicsRig", RigManager.transform);
            ControllerRig = Part<ControllerRig>("ControllerRig", RigManager.transform);
            Part<Camera>("Camera", ControllerRig.transform);
            LeftController = Part<BaseController>("LeftController", ControllerRig.transform);
            RightController = Part<BaseController>("RightController", ControllerRig.transform);
            LeftHand = Part<Hand>("LeftHand", PhysicsRig.transform);
            RightHand = Part<Hand>("RightHand", PhysicsRig.transform);
            Head = Part<Transform>("Head", PhysicsRig.transform);
            Chest = Part<Transform>("Chest", PhysicsRig.transform);
            PhysicsRig.m_pelvis = Part<Transform>("Pelvis", PhysicsRig.transform);
            PhysicsRig.feet = Part<Transform>("Feet", PhysicsRig.transform).gameObject;
            PhysicsRig.m_shoulderLf = Part<Transform>("ShoulderLf", Chest);
            PhysicsRig.m_shoulderRt = Part<Transform>("ShoulderRt", Chest);
            PhysicsRig.m_elbowLf = Part<Transform>("ElbowLf", PhysicsRig.m_shoulderLf);
            PhysicsRig.m_elbowRt = Part<Transform>("ElbowRt", PhysicsRig.m_shoulderRt);
            PhysicsRig.m_hipLf = Part<Transform>("HipLf", PhysicsRig.m_pelvis);
            PhysicsRig.m_hipRt = Part<Transform>("HipRt", PhysicsRig.m_pelvis);
            PhysicsRig.m_kneeLf = Part<Transform>("KneeLf", PhysicsRig.m_hipLf);
            PhysicsRig.m_kneeRt = Part<Transform>("KneeRt", PhysicsRig.m_hipRt);
            PhysicsRig.m_footLf = Part<Transform>("FootLf", PhysicsRig.m_kneeLf);
            PhysicsRig.m_footRt = Part<Transform>("FootRt", PhysicsRig.m_kneeRt);
            var container = Part<Transform>("DisabledContainer", Part<Transform>("GameplaySystems [0]", null));
            Part<Camera>("Spectator Camera", container);
        }

        static T Part<T>(string name, Transform parent) where T : Component, new()
        {
            var go = new GameObject(name);
            go.transform.parent = parent;
            return go.GetComponent<T>() ?? go.AddComponent<T>();
        }
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Warning, Error, Success }

    public class Notification
    {
        public string Title;
        public string Message;
        public NotificationType Type;
        public bool ShowTitleOnPopup;
        public float PopupLength;
    }

    public static class Notifier
    {
        /// <summary>
        /// Only Type, Title and Message are printed; BoneLib shows an in-game popup and uses
        /// ShowTitleOnPopup and PopupLength.
        /// </summary>
        public static void Send(Notification notification)
            => Console.WriteLine($"[NOTIFICATION {notification.Type}] {notification.Title}: {notification.Message}");
    }
}

namespace BoneLib.BoneMenu
{
    public class FunctionElement
    {
        public string Name { get; }
        public Action Callback { get; }

        public FunctionElement(string name, Action callback)
        {
            Name = name;
            Callback = callback;
        }
    }

    public class Page
    {
        public static Page Root { get; } = new Page("Root");
        public string Name { get; }
        public List<Page> Pages { get; } = new List<Page>();
        public List<FunctionElement> Functions { get; } = new List<FunctionElement>();

        Page(string name) => Name = name;

        /// <summary>
        /// color, maxElements and createLink are ignored here, while BoneMenu uses them for the new
        /// page.
        /// </summary>
        public Page CreatePage(string name, Color color, int maxElements, bool createLink)
        {
            var page = new Page(name);
            Pages.Add(page);
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback)
        {
            var function = new FunctionElement(name, callback);
            Functions.Add(function);
            return function;
        }
    }
}
