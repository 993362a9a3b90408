/*
 * Contract for reading and saving charge point settings by directory and model. ForceSaveAll takes
 * no model.
 */
namespace Zenvibex.Charging.ChargePoint.Settings
{
    public interface IChargePointSettingsManager
    {
        ChargePointSettings ReadSettings(string dir, string model);
        void Save(ChargePointSettings settings, string dir, string model);
        void ForceSaveAll(ChargePointSettings settings, string dir);
    }
}
