/*
 * Converts the shortcuts found by the lnk library into the package model's PackageLink, copying
 * each field as it is. There is one link per shortcut, in the same order, and an empty list gives
 * an empty list.
 */
using System.Collections.Generic;
using System.Linq;
using fpa_model;
using lnk;

namespace package_create.Internal
{
    public static class LnkUtil
    {
        public static List<PackageLink> ToPackageLink(List<WinLink> links)
        {
            return links.Select(link => new PackageLink
            {
                Location = link.Location,
                Target = link.Target,
                Arguments = link.Arguments,
                Description = link.Description,
                WorkingDirectory = link.WorkingDirectory,
                IconLocation = link.IconLocation,
                IconIndex = link.IconIndex,
                Hotkey = link.Hotkey,
                ShowCommand = link.ShowCommand
            }).ToList();
        }
    }
}
