/*
 * Holds a list of feature objects and flattens the nested types of every feature whose
 * FeatureEnabled check passes into one array; the check is rerun on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FeaturesLib;

public class AvailableFeatures
{
    public readonly List<IFeature> _features;

    public AvailableFeatures()
    {
        _features = new();
    }

    public AvailableFeatures(List<IFeature> features)
    {
        _features = features;
    }

    public AvailableFeatures AddFeature(IFeature feature)
    {
        _features.Add(feature);
        return this;
    }

    public List<IFeature> EnabledFeatures()
    {
        return _features
            .Where(feature => feature.FeatureEnabled())
            .ToList();
    }

    public Type[] GetAllNestedTypes()
    {
        // Only public nested types are gathered, in list order.
        return EnabledFeatures()
            .Select(feature => feature.GetType().GetNestedTypes())
            .SelectMany(list => list, (list, item) => item)
            .ToArray();
    }
}
