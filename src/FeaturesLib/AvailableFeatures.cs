/*
 * Gathers features, filters them to those whose FeatureEnabled check passes at call time, and
 * collects the nested types of those features.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace FeaturesLib;

public class AvailableFeatures(List<IFeature> features)
{
	public readonly List<IFeature> _features = features;

	public AvailableFeatures() : this([])
	{
	}

	public AvailableFeatures AddFeature(IFeature feature)
	{
		_features.Add(feature);
		return this;
	}

	public List<IFeature> EnabledFeatures() => _features.Where(feature => feature.FeatureEnabled()).ToList();

	/// <summary>
	/// Only public nested types are included, because GetNestedTypes without binding flags skips
	/// non-public ones. The order follows the order in which features were added.
	/// </summary>
	public Type[] GetAllNestedTypes() => EnabledFeatures()
		.Select(feature => feature.GetType().GetNestedTypes()).SelectMany(list => list, (list, item) => item).ToArray();
}
