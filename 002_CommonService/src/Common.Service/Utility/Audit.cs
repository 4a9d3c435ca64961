/*
 * Returns the local clock time and the current session user's id.
 */
using System;
using Common.Service.Service;

namespace Common.Service.Utility;

internal static class Audit
{
    internal static DateTime Now => DateTime.Now;

    internal static string UserId => Common.NETCore.Utility.Session.Config.User().Id;
}
