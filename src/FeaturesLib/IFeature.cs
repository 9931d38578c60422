/*
 * Gives each feature a yes-or-no check on whether it is switched on.
 */
namespace FeaturesLib
{
    public interface IFeature
    {
        bool FeatureEnabled();
    }

}
