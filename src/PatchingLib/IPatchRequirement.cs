/*
 * Pairs a requirement's name with a check that says whether it holds.
 */
using System;
using UnityEngine;

namespace PatchingLib
{
    public interface IPatchRequirement
    {
        string Name { get; }
        Func<bool> Checker { get; }
    }
}
