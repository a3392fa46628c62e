/*
 * Declares two validation passes over docking settings: ValidateAll and the narrower ValidateOR.
 */
namespace PDSConfigurationTool
{
    public interface IValidateInput
    {
        void ValidateAll(PrimaryDockingInfo pdInfo);
        void ValidateOR(PrimaryDockingInfo pdInfo);
    }
}
