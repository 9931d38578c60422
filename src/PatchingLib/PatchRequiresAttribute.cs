using System;

namespace PatchingLib;
/// <summary>
/// This attribute is used to add a requirement to a patch.
/// </summary>
/// <param name="requirement_name">The name of the requirement.</param>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
public class PatchRequiresAttribute(string requirement_name) : System.Attribute
{
	/// <summary>
	/// Readonly string that represents the name of the requirement.
	/// </summary>
	public readonly string requirement_name = requirement_name;
}
