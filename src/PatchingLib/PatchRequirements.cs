/*
 * Maps requirement names to checker delegates. Requirements are registered with chained
 * AddRequirement calls and later queried by name, and IsAllowed runs the checker again on every
 * query.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace PatchingLib;

/// <summary>
/// A collection of <see cref="IPatchRequirement"/> objects.
/// </summary>
public class PatchRequirements
{
	/// <summary>
	/// The collection dictionary of <see cref="IPatchRequirement"/> objects.
	/// </summary>
	private readonly Dictionary<string, Func<bool>> _requirements;

	/// <summary>
	/// Creates a new PatchRequirements object. This object is a collection of <see cref="IPatchRequirement"/> objects.
	/// </summary>
	public PatchRequirements() => _requirements = new Dictionary<string, Func<bool>>();

	/// <summary>
	/// Creates a new PatchRequirements object. This object is a collection of <see cref="IPatchRequirement"/> objects.
	/// </summary>
	public PatchRequirements(Dictionary<string, Func<bool>> requirements) => _requirements = requirements;

	/// <summary>
	/// Adds a requirement to the collection.
	/// </summary>
	public PatchRequirements AddRequirement(IPatchRequirement patchRequirement)
	{
		// Dictionary.Add throws ArgumentException when the name is already registered, so each
		// requirement name can be added only once.
		_requirements.Add(patchRequirement.Name, patchRequirement.Checker);
		return this;
	}
	
	/// <summary>
	/// Checks if the requirement is allowed. If the requirement is not found, it returns false.
	/// </summary>
	/// <param name="requirement_name">The name of the requirement.</param>
	/// <returns>True if the requirement exists and is allowed, false otherwise.</returns>
	public bool IsAllowed(string requirement_name)
	{
		// An unknown name leaves value null, so the result is false without any checker being
		// called. A null name makes TryGetValue throw.
		_requirements.TryGetValue(requirement_name, out Func<bool>? value);
		return value != null && value.Invoke();
	}
}
