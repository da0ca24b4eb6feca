/*
 * Parses a top-level JSON array into List<T> by wrapping it as {"list": ...}, because JsonUtility
 * only reads objects.
 */
using System.Collections.Generic;
using UnityEngine;

public static class JsonUtilityWrapper
{
    public static List<T> FromJson<T>(string json)
    {
        var wrapped = JsonUtility.FromJson<EliteListWrapper<T>>("{\"list\":" + json + "}");
        return wrapped.list;
    }

    [System.Serializable]
    private class EliteListWrapper<T>
    {
        public List<T> list;
    }
}
