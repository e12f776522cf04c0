/*
 * Small helpers: a log line prefixed with the local time, and a copy of a Vector3.
 */
using System;
using UnityEngine;

namespace Assets
{
    public static class Common
    {
        public static void log(string s)
        {
            Debug.Log(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss ") + s);
        }

        public static Vector3 CloneVector3(Vector3 v)
        {
            return new Vector3(v.x, v.y, v.z);
        }
    }
}
