/*
 * Single-method service that hands out the current xxCaldenixSE application settings.
 */
using Convert2IDML.Convert2IdmlBase;
using Convert2IDML.Entities;

namespace Convert2IDML.Utilities;

public interface ISettingsService
{
    xxCaldenixSE ApplicationSettings();
}
