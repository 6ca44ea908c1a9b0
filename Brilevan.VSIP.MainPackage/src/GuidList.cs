/*
 * Package and command-set GUIDs; the package string feeds CorePackage's Guid attribute, and the
 * command-set Guid is parsed from its string.
 */
using System;

namespace Brilevan.VSIP.MainPackage
{
    static class GuidList
    {
        public const string MainPackagePkgGuidString = "c442703a-71d9-4728-8a4b-2ab36f52b291";
        public const string MainPackageCmdSetGuidString = "a63e06f8-f8aa-41f0-acad-fce5c5efef9c";
        public static readonly Guid MainPackageCmdSetGuid = new Guid(MainPackageCmdSetGuidString);
    }
}
