// Stand-in for the game's run, stage, language and effect types (RoR2.dll). Not the real game.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }

        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;

        private void Awake()
        {
            instance = this;
        }

        private void Start()
        {
            onRunStartGlobal?.Invoke(this);
        }

        private void OnDestroy()
        {
            onRunDestroyGlobal?.Invoke(this);
            if (instance == this)
            {
                instance = null;
            }
        }
    }

    public class Stage : MonoBehaviour
    {
        public static event Action<Stage> onStageStartGlobal;

        private void Start()
        {
            onStageStartGlobal?.Invoke(this);
        }
    }

    // Display strings by language and token; a token with no string reads as itself.
    public static class Language
    {
        private static readonly Dictionary<(string, string), string> strings = new Dictionary<(string, string), string>();

        public static string currentLanguageName = "en";

        public static void SetString(string language, string token, string value)
        {
            strings[(language, token)] = value;
        }

        public static string GetString(string token) => GetString(token, currentLanguageName);

        public static string GetString(string token, string language)
        {
            return strings.TryGetValue((language, token), out string value) ? value : token;
        }
    }

    // An object that follows a body, such as an item's aura.
    public class NetworkedBodyAttachment : MonoBehaviour
    {
        public GameObject attachedBodyObject;
        public CharacterBody attachedBody;

        // The creation message; the game attaches the object to its body after this.
        private void Awake()
        {
        }
    }

    // A timed effect drawn around a body.
    public class TemporaryVisualEffect : MonoBehaviour
    {
        public Transform parentTransform;
        public HealthComponent healthComponent;

        // The creation message; the effect's targets are set before it.
        private void Start()
        {
        }
    }
}
