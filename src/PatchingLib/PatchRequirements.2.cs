/*
 * Maps requirement names to check functions, filled by chaining AddRequirement, and answers
 * IsAllowed by running the named check; PatchRequiresAttribute lets a class carry one requirement
 * name per attribute.
 */
using System;
using System.Collections.Generic;

namespace PatchingLib;

public class PatchRequirements
{
    private readonly Dictionary<string, Func<bool>> _requirements;

    public PatchRequirements()
    {
        _requirements = new();
    }

    public PatchRequirements(Dictionary<string, Func<bool>> requirements)
    {
        _requirements = requirements;
    }

    public PatchRequirements AddRequirement(IPatchRequirement patchRequirement)
    {
        // Dictionary.Add throws if a requirement with the same name was already added.
        _requirements.Add(patchRequirement.Name, patchRequirement.Checker);
        return this;
    }

    public bool IsAllowed(string requirement_name)
    {
        _requirements.TryGetValue(requirement_name, out Func<bool> checker);
        // An unknown name leaves checker null, so the result is false instead of an exception.
        return checker != null && checker();
    }
}

[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
public class PatchRequiresAttribute : Attribute
{
    public readonly string requirement_name;
    
    public PatchRequiresAttribute(string requirement_name)
    {
        this.requirement_name = requirement_name;
    }
}
