/*
 * Builds, once at construction, a map from part archive paths to display data: English and
 * Japanese names plus armour or weapon icon ids. Armour rows from one param table are read first,
 * then weapon rows from another. Each row's id picks its name from an item message file or,
 * failing that, a menu one, and rows without an English name are skipped. GetDisplayDataForEntry
 * answers later queries from this map, retries with gender D, and otherwise builds an entry from
 * localisation data when that holds the path.
 */
using System;
using System.Collections.Generic;
using DSMapLoader;

namespace DSMapLoader {
    internal class PartNameLookup {
        /// <summary>
        /// Example: category 2, gender 1 and model id 5 give "/parts/BD_M_0005.partsbnd.dcx". The
        /// id is zero-padded to four digits, and the fixed offsets in GetDisplayDataForEntry and
        /// DetectIfWeapon rely on that width.
        /// </summary>
        private const string PartFilenameFormat = "/parts/{0}_{1}_{2:0000}.partsbnd.dcx";
        private Dictionary<string, PartDisplayData> _nameLookup;

        internal PartNameLookup() {
            int archiveIndex;
            // Each FileLookup call also chooses the root archive, so archiveIndex is refreshed
            // before each group of reads; the msg lookup serves all four message files.
            string actualPath = FileLookup.Lookup( FileLookup.CONST_paramdef, out archiveIndex );
            Bnd paramDef = UnitySingleton<Workspace>.Instance.RootArchives[archiveIndex].GetFile<Bnd>( actualPath + "paramdef.paramdefbnd.dcx" );

            actualPath = FileLookup.Lookup( FileLookup.CONST_param, out archiveIndex );
            Bnd paramBnd = UnitySingleton<Workspace>.Instance.RootArchives[archiveIndex].GetFile<Bnd>( actualPath + "GameParam/GameParam.parambnd.dcx" );

            actualPath = FileLookup.Lookup( FileLookup.CONST_msg, out archiveIndex );
            Bnd msgBndEN = UnitySingleton<Workspace>.Instance.RootArchives[archiveIndex].GetFile<Bnd>( actualPath + "ENGLISH/item.msgbnd" );
            Bnd msgMenuBndEN = UnitySingleton<Workspace>.Instance.RootArchives[archiveIndex].GetFile<Bnd>( actualPath + "ENGLISH/menu.msgbnd" );
            Bnd msgBndJP = UnitySingleton<Workspace>.Instance.RootArchives[archiveIndex].GetFile<Bnd>( actualPath + "JAPANESE/item.msgbnd" );
            Bnd msgMenuBndJP = UnitySingleton<Workspace>.Instance.RootArchives[archiveIndex].GetFile<Bnd>( actualPath + "JAPANESE/menu.msgbnd" );

            _nameLookup = new Dictionary<string, PartDisplayData>();

            // The paramdef is applied to its param before any column is read by name with GetU8 or
            // GetU16.
            Paramdef EquipParamProtectorDef = paramDef.GetFile<Paramdef>( 13 );
            Param EquipParamProtector = paramBnd.GetFile<Param>( 1 );
            EquipParamProtector.ReadColumns(EquipParamProtectorDef);
            Fmg AccessoryNameEN = msgBndEN.GetFile<Fmg>( 12 );
            Fmg AccessoryNameMenuEN = msgMenuBndEN.GetFile<Fmg>( 117 );
            Fmg AccessoryNameJP = msgBndJP.GetFile<Fmg>( 12 );
            Fmg AccessoryNameMenuJP = msgMenuBndJP.GetFile<Fmg>( 117 );

            for ( int i = 0; i < EquipParamProtector.Rows.Length; i++ ) { // Parsing Accessories.
                ParamRow EquipParamProtectorRow = EquipParamProtector.Rows[i];
                int protectorNameId = EquipParamProtectorRow.ID;

                string EnglishName;
                // If neither the item nor the menu file gives a non-empty English name, the row is
                // skipped below; the Japanese name is stored with whatever the lookups left in it.
                if (!AccessoryNameEN.Strings.TryGetValue(protectorNameId, out EnglishName)) {
                    AccessoryNameMenuEN.Strings.TryGetValue(protectorNameId, out EnglishName);
                }

                string JapaneseName;
                if (!AccessoryNameJP.Strings.TryGetValue(protectorNameId, out JapaneseName)) {
                    AccessoryNameMenuJP.Strings.TryGetValue(protectorNameId, out JapaneseName);
                }

                if (string.IsNullOrEmpty(EnglishName)) continue;

                byte equipModelCategory = EquipParamProtector.GetU8( EquipParamProtectorRow, "equipModelCategory" );
                byte equipModelGender = EquipParamProtector.GetU8( EquipParamProtectorRow, "equipModelGender" );
                ushort equipModelId = EquipParamProtector.GetU16( EquipParamProtectorRow, "equipModelId" );
                ushort maleIconId = EquipParamProtector.GetU16( EquipParamProtectorRow, "iconIdM" );
                ushort femaleIconId = EquipParamProtector.GetU16( EquipParamProtectorRow, "iconIdF" );

                // Enum.GetName gives the member name for the byte value, e.g. 4 gives HR; a value
                // with no member yields null, which String.Format writes as empty.
                string paramParsedName = String.Format(PartFilenameFormat,
                    Enum.GetName( typeof( EquipParamProtector.EquipModelCategory ), equipModelCategory ),
                    Enum.GetName( typeof( EquipParamProtector.EquipModelGender ), equipModelGender ),
                    equipModelId );
                PartDisplayData displayData = new PartDisplayData {
                    NameEN = EnglishName,
                    NameJP = JapaneseName,
                    MaleArmourIconId = maleIconId,
                    FemaleArmourIconId = femaleIconId
                };

                // The first armour row for a model keeps the entry, as for weapons below; later
                // rows with the same filename, such as variants of one piece, are skipped.
                if(equipModelId != 0 && !_nameLookup.ContainsKey( paramParsedName ))
                    _nameLookup.Add( paramParsedName, displayData );
            }

            Paramdef EquipParamWeaponDef = paramDef.GetFile<Paramdef>( 12 );
            Param EquipParamWeapon = paramBnd.GetFile<Param>( 0 );
            EquipParamWeapon.ReadColumns(EquipParamWeaponDef);
            Fmg WeaponNameEN = msgBndEN.GetFile<Fmg>( 11 );
            Fmg WeaponNameMenuEN = msgMenuBndEN.GetFile<Fmg>( 115 );
            Fmg WeaponNameJP = msgBndJP.GetFile<Fmg>( 11 );
            Fmg WeaponNameMenuJP = msgMenuBndJP.GetFile<Fmg>( 115 );

            for ( int i = 0; i < EquipParamWeapon.Rows.Length; i++ ) { // Parsing Weapons.

                ParamRow EquipParamWeaponRow = EquipParamWeapon.Rows[i];
                int weaponNameId = EquipParamWeaponRow.ID;

                string EnglishName;
                if (!WeaponNameEN.Strings.TryGetValue(weaponNameId, out EnglishName)) {
                    WeaponNameMenuEN.Strings.TryGetValue(weaponNameId, out EnglishName);
                }

                string JapaneseName;
                if (!WeaponNameJP.Strings.TryGetValue(weaponNameId, out JapaneseName)) {
                    WeaponNameMenuJP.Strings.TryGetValue(weaponNameId, out JapaneseName);
                }

                if (string.IsNullOrEmpty(EnglishName)) continue;

                ushort equipModelId = EquipParamWeapon.GetU16( EquipParamWeaponRow, "equipModelId" );
                ushort weaponIconId = EquipParamWeapon.GetU16( EquipParamWeaponRow, "iconId" );

                // Weapons always use category WP and gender A. No armour key starts with WP, so
                // this check only finds earlier weapon rows, and the first weapon row for each
                // model id wins.
                string paramParsedName = String.Format(PartFilenameFormat, "WP", "A", equipModelId);
                if ( _nameLookup.ContainsKey( paramParsedName ) )
                    continue;

                // Rows with model id 0 are left out, as for armour.
                if ( equipModelId != 0 ) {
                    PartDisplayData displayData = new PartDisplayData {
                        NameEN = EnglishName,
                        NameJP = JapaneseName,
                        WeaponIconId = weaponIconId
                    };
                    _nameLookup.Add( paramParsedName, displayData );
                }
            }

        }


        /// <summary>
        /// Returns true with data from the map, from the gender-D variant, or from localisation; it
        /// returns false with null only when all three miss. To hit directly, dsPath must equal a
        /// key exactly, including the leading "/parts/".
        /// </summary>
        internal bool GetDisplayDataForEntry( string dsPath, out PartDisplayData displayData ) {

            PartDisplayData tmpData;
            if ( !_nameLookup.TryGetValue( dsPath, out tmpData ) ) { // Not found as is, so try the same part with the "D" gender.

                // The filename must follow the format above: two type letters, an underscore, a
                // gender letter, an underscore, then four digits at offset 5. Example:
                // "BD_M_0005.partsbnd.dcx" gives type BD and id 5, retried as
                // "/parts/BD_D_0005.partsbnd.dcx". A shorter name throws
                // ArgumentOutOfRangeException, and non-digits make ushort.Parse throw.
                string filename = System.IO.Path.GetFileName( dsPath );
                string equipType = filename.Substring( 0, 2 );

                string equipIdString = filename.Substring( 5, 4 );

                ushort equipId = ushort.Parse( equipIdString );

                string paramParsedName = String.Format(PartFilenameFormat, equipType, "D", equipId);
                _nameLookup.TryGetValue( paramParsedName, out tmpData );
            }

            // Reached when neither lookup found an entry; the fallback needs a localisation entry
            // keyed by the same path.
            if ( tmpData == null ) {
                if ( !Localization.Exists( dsPath ) ) {
                    displayData = null;
                    return false;
                }

                string EnglishName = LanguageManager.GetFor( dsPath, "English" );
                string JapaneseName = LanguageManager.GetFor( dsPath, "日本語" );
                bool isWeapon = DetectIfWeapon( dsPath );

                // WeaponIconId is 0 for ids that DetectIfWeapon accepts and -1 otherwise; no
                // armour icon ids are set here.
                tmpData = new PartDisplayData {
                    NameEN = EnglishName,
                    NameJP = JapaneseName,
                    WeaponIconId = isWeapon ? 0 : -1
                };
            }

            displayData = tmpData;
            return true;
        }


        /// <summary>
        /// Reads four digits at offset 12, which for "/parts/WP_A_2001.partsbnd.dcx" is 2001. The
        /// path must therefore start with "/parts/" and the two-letter and one-letter prefix. Any
        /// id in the list below counts as a weapon.
        /// </summary>
        private bool DetectIfWeapon( string path ) {
            bool isWeapon = false;
            int id = int.Parse( path.Substring( 12, 4 ) );
            switch(id) {
                case 2001:
                case 2002:
                case 2003:
                case 2004:
                case 2005:
                case 2006:
                case 2007:
                case 2008:
                case 2009:
                case 2010:
                case 2011:
                case 2012:
                case 2013:
                case 2014:
                case 2015:
                case 2016:
                case 2017:
                case 2018:
                case 2019:
                case 2020:
                case 2021:
                case 105:
                case 265:
                case 273:
                case 601:
                case 722:
                case 906:
                case 1800:
                    isWeapon = true;
                    break;
            }
            return isWeapon;
        }

    }
}
