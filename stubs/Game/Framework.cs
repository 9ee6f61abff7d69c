// Stands in for the game's own Framework namespace (Assembly-CSharp): singletons, GUID assets, array helpers.
using System;
using UnityEngine;

namespace Framework
{
    public abstract class SingletonBehaviour<T> : MonoBehaviour where T : SingletonBehaviour<T>
    {
        static T instance;

        public static T Instance => instance;

        public static bool HasInstance => instance != null;

        protected virtual void Awake()
        {
            instance = (T)this;
        }

        protected virtual void OnDestroy()
        {
            if (ReferenceEquals(instance, this))
            {
                instance = null;
            }
        }
    }

    public class ScriptableEnum : ScriptableObject
    {
        public string GUID;

        public static ScriptableEnum GetValueFromGUID(string guid)
        {
            if (string.IsNullOrEmpty(guid))
            {
                return null;
            }
            foreach (ScriptableEnum value in Resources.FindObjectsOfTypeAll<ScriptableEnum>())
            {
                if (string.Equals(value.GUID, guid, StringComparison.OrdinalIgnoreCase))
                {
                    return value;
                }
            }
            return null;
        }
    }

    public static class CollectionExtensions
    {
        public static bool Contains<T>(this T[] array, T item)
        {
            return Array.IndexOf(array, item) >= 0;
        }
    }
}
