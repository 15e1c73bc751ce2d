/*
 * Maps each code of the nested ErrorMessages enum to a fixed user-facing message and lets callers
 * log that message to the game console. The static constructor builds the table once, before the
 * class is first used, so PrintError needs no setup. A caller passes an enum value, PrintError
 * looks up the text, writes it to the shared GameConsole instance and returns it.
 */
using System.Collections.Generic;

namespace MideRo.Others
{
    public class LibraryErrorMessages
    {
        /// <summary>
        /// Filled once by the static constructor. Because it is public and writable, any entry
        /// changed or added elsewhere changes what PrintError writes and returns.
        /// </summary>
        public static Dictionary<ErrorMessages, string> errors;

        static LibraryErrorMessages()
        {
            // Dictionary.Add throws on a duplicate key, so each enum value may be added only once
            // here. A repeated key would make the static constructor fail, and then every use of
            // this class would throw a TypeInitializationException.
            Dictionary<ErrorMessages, string> dict = new Dictionary<ErrorMessages, string>();
            // The limits quoted in these texts, such as 5 to 1000 or 250 chars, are not checked in
            // this class. They only describe rules that the validating code must enforce.
            dict.Add(ErrorMessages.WrongParseToFloatInt, "Can't parse into numerical value.");
            dict.Add(ErrorMessages.WrongLevelNameLength, "Level name must be defined and must be shorter than 250 chars.");
            dict.Add(ErrorMessages.WrongLevelSize, "Wrong level size, expected between 5 and 1000.");
            dict.Add(ErrorMessages.SelectDoodadToDelete, "Please select whole row to delete the doodad.");
            dict.Add(ErrorMessages.SelectEnemyToDelete, "Please select whole row to delete the enemy.");
            dict.Add(ErrorMessages.SelectItemToDelete, "Please select whole row to delete the item.");
            dict.Add(ErrorMessages.SelectCrateToDelete, "Please select whole row to delete the crate.");
            dict.Add(ErrorMessages.SelectLightToDelete, "Please select whole row to delete the light.");
            dict.Add(ErrorMessages.SelectDustPositionedToDelete, "Please select whole row to delete the dust positioned.");
            dict.Add(ErrorMessages.SelectDeathPlaceToDelete, "Please select whole row to delete the death place.");
            dict.Add(ErrorMessages.SelectCheckPointToDelete, "Please select whole row to delete the checkpoint.");
            dict.Add(ErrorMessages.ParsingStringToBool, "Error when parsing string to boolean value.");
            dict.Add(ErrorMessages.MissingSkinningData, "Model has no skinning data.");
            dict.Add(ErrorMessages.MissingStartingTileData, "Level is missing starting tile data.");
            dict.Add(ErrorMessages.WrongCameraPosition, "Could not find proper camera position.");
            dict.Add(ErrorMessages.WrongAutoStandBounds, "The bounds are badly defined - lower bound i bigger than upper bound?");
            dict.Add(ErrorMessages.WrongWaterValuesX, "Wrong X water values: expected X1 < X2");
            dict.Add(ErrorMessages.WrongWaterValuesZ, "Wrong Z water values: expected Z1 > Z2");
            dict.Add(ErrorMessages.MissingModel, "Model is undefined.");
            dict.Add(ErrorMessages.EngineLimitationFloatingCrate, "Sorry engine limitation: can't place crate where floating ground is.");
            dict.Add(ErrorMessages.NoEnemiesDefined, "First define some enemies in Models.");
            dict.Add(ErrorMessages.WrongCheckPointIdentifier, "Checkpoint Identifier must be >= 0");
            dict.Add(ErrorMessages.WrongCloudColorParameters, "Wrong cloud color parameters: min must be <= max");
            dict.Add(ErrorMessages.WrongStartingTile, "ERROR: Player cannot stand where the starting tile is defined.");

            errors = dict;
        }

        public static string PrintError(ErrorMessages message)
        {
            string error;
            // If a code has no entry, TryGetValue leaves error as null instead of throwing, and
            // that null is what gets written and returned.
            errors.TryGetValue(message, out error);
            GameConsole.Instance.WriteLine(error);
            return error;
        }

        /// <summary>
        /// Every member currently has a matching entry in the static constructor. A new member
        /// needs its own dict.Add line, or PrintError will yield null for it.
        /// </summary>
        public enum ErrorMessages
        {
            WrongParseToFloatInt,
            WrongLevelNameLength,
            WrongLevelSize,
            SelectDoodadToDelete,
            SelectEnemyToDelete,
            SelectItemToDelete,
            SelectCrateToDelete,
            SelectLightToDelete,
            SelectDustPositionedToDelete,
            SelectDeathPlaceToDelete,
            SelectCheckPointToDelete,
            ParsingStringToBool,
            MissingSkinningData,
            MissingStartingTileData,
            WrongCameraPosition,
            WrongAutoStandBounds,
            WrongWaterValuesX,
            WrongWaterValuesZ,
            MissingModel,
            EngineLimitationFloatingCrate,
            NoEnemiesDefined,
            WrongCheckPointIdentifier,
            WrongCloudColorParameters,
            WrongStartingTile
        }
    }
}
