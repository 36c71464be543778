/*
 * Resolves virtual paths, written as drive:/rest or as a bare drive name, into a path inside one
 * of four root archives or under the data directory. Each table entry rewrites a drive into
 * another drive-prefixed string, and Lookup recurses until it reaches a drive not in the table. A
 * dvdbnd0 to dvdbnd3 drive picks that archive number, and any other drive gives -1. Chains end
 * either in an archive drive or, through game and system, in the data directory.
 */
using System.Collections.Generic;


namespace DSMapLoader {
    static class FileLookup {

        /// <summary>
        /// Table keys. Each is also a drive name that may start a path passed to Lookup or appear
        /// inside a table value, as breakobj_dlc maps to breakobj:/ and that in turn to
        /// dvdbnd0:/map/breakobj/.
        /// </summary>
        internal const string CONST_animation = "animation";
        internal const string CONST_breakobj = "breakobj";
        internal const string CONST_breakobj_dlc = "breakobj_dlc";
        internal const string CONST_cap_EnvLightMap = "cap_EnvLightMap";
        internal const string CONST_cap_breakobj = "cap_breakobj";
        internal const string CONST_cap_dbgrep = "cap_dbgrep";
        internal const string CONST_cap_event = "cap_event";
        internal const string CONST_cap_mapstudio = "cap_mapstudio";
        internal const string CONST_cap_param = "cap_param";
        internal const string CONST_cap_scrshot = "cap_scrshot";
        internal const string CONST_capture = "capture";
        internal const string CONST_chr = "chr";
        internal const string CONST_chranibnd = "chranibnd";
        internal const string CONST_chranibnd_dlc = "chranibnd_dlc";
        internal const string CONST_chresd = "chresd";
        internal const string CONST_chresdpatch = "chresdpatch";
        internal const string CONST_chrflver = "chrflver";
        internal const string CONST_chrhkx = "chrhkx";
        internal const string CONST_chrtpf = "chrtpf";
        internal const string CONST_config = "config";
        internal const string CONST_dbgai = "dbgai";
        internal const string CONST_dbgscript = "dbgscript";
        internal const string CONST_debug = "debug";
        internal const string CONST_dvdroot = "dvdroot";
        internal const string CONST_event = "event";
        internal const string CONST_eventpatch = "eventpatch";
        internal const string CONST_facegen = "facegen";
        internal const string CONST_ffx = "ffx";
        internal const string CONST_ffxbnd = "ffxbnd";
        internal const string CONST_ffxbndpatch = "ffxbndpatch";
        internal const string CONST_ffxdebug = "ffxdebug";
        internal const string CONST_ffxlua = "ffxlua";
        internal const string CONST_ffxmodel = "ffxmodel";
        internal const string CONST_ffxtex = "ffxtex";
        internal const string CONST_fmod = "fmod";
        internal const string CONST_fmod_dlc = "fmod_dlc";
        internal const string CONST_font = "font";
        internal const string CONST_game = "game";
        internal const string CONST_interroot = "interroot";
        internal const string CONST_item = "item";
        internal const string CONST_loadlist = "loadlist";
        internal const string CONST_luascript = "luascript";
        internal const string CONST_luascriptpatch = "luascriptpatch";
        internal const string CONST_map = "map";
        internal const string CONST_map_dlc = "map_dlc";
        internal const string CONST_mapflver = "mapflver";
        internal const string CONST_maphkx = "maphkx";
        internal const string CONST_mappatch = "mappatch";
        internal const string CONST_maptpf = "maptpf";
        internal const string CONST_maptpf_dlc = "maptpf_dlc";
        internal const string CONST_material = "material";
        internal const string CONST_menu = "menu";
        internal const string CONST_menuesd = "menuesd";
        internal const string CONST_menuesd_dlc = "menuesd_dlc";
        internal const string CONST_menutex_dlc = "menutex_dlc";
        internal const string CONST_menutexpatch = "menutexpatch";
        internal const string CONST_menutexture = "menutexture";
        internal const string CONST_model = "model";
        internal const string CONST_moveu = "moveu";
        internal const string CONST_movjp = "movjp";
        internal const string CONST_movna = "movna";
        internal const string CONST_movww = "movww";
        internal const string CONST_msb = "msb";
        internal const string CONST_msg = "msg";
        internal const string CONST_msgpatch = "msgpatch";
        internal const string CONST_mtd = "mtd";
        internal const string CONST_mtd_dlc = "mtd_dlc";
        internal const string CONST_navimesh = "navimesh";
        internal const string CONST_obj = "obj";
        internal const string CONST_objanibnd = "objanibnd";
        internal const string CONST_objflver = "objflver";
        internal const string CONST_objhkx = "objhkx";
        internal const string CONST_objtpf = "objtpf";
        internal const string CONST_other = "other";
        internal const string CONST_other_dlc = "other_dlc";
        internal const string CONST_param = "param";
        internal const string CONST_paramdef = "paramdef";
        internal const string CONST_parampatch = "parampatch";
        internal const string CONST_parts = "parts";
        internal const string CONST_remo = "remo";
        internal const string CONST_remobnd_dlc = "remobnd_dlc";
        internal const string CONST_replay = "replay";
        internal const string CONST_shader = "shader";
        internal const string CONST_sndchr = "sndchr";
        internal const string CONST_sndchr_dlc = "sndchr_dlc";
        internal const string CONST_sndmap = "sndmap";
        internal const string CONST_sndmap_dlc = "sndmap_dlc";
        internal const string CONST_sndremo = "sndremo";
        internal const string CONST_sndremo_dlc = "sndremo_dlc";
        internal const string CONST_sound = "sound";
        internal const string CONST_sound_dlc = "sound_dlc";
        internal const string CONST_talkscript = "talkscript";
        internal const string CONST_talkscriptpatch = "talkscriptpatch";
        internal const string CONST_texture = "texture";
        /// <summary>
        /// The "system" drive, which "game" chains to, is the data directory itself.
        /// </summary>
        internal static readonly string CONST_system = "system";

        /// <summary>
        /// Built once, during FileLookup's static initialization, so the data directory and the
        /// patched choice are fixed for the rest of the run; later changes to Environment.Instance
        /// don't reach it. When DarkSoulsUnpatched is set, the event, script, talk script, msg and
        /// param entries point at dvdbnd0 or dvdbnd1 instead of dvdbnd2 or dvdbnd3. No chain of
        /// values may lead back to an earlier key, or Lookup recurses without end.
        /// </summary>
        private static Dictionary<string, string> _lookupTable = new Dictionary<string, string>() {
            // The leading colon is an empty drive for Lookup to strip, so the data directory keeps its own drive.
            {CONST_system, ":" + Environment.Instance.DarkSoulsDataDir + "/"},
            {CONST_animation,"dvdroot:/testdata/"},
            {CONST_breakobj,"dvdbnd0:/map/breakobj/"},
            {CONST_breakobj_dlc,"breakobj:/"},
            {CONST_cap_EnvLightMap,"capture:/EnvLightmap/"},
            {CONST_cap_breakobj,"capture:/breakobj/"},
            {CONST_cap_dbgrep,"capture:/dbgreport/"},
            {CONST_cap_event,"capture:/event/"},
            {CONST_cap_mapstudio,"capture:/mapstudio/"},
            {CONST_cap_param,"capture:/param/"},
            {CONST_cap_scrshot,"capture:/screenshot/"},
            {CONST_capture,"N:/FRPG/data/CAPTURE/"},
            {CONST_chr,"dvdbnd0:/chr/"},
            {CONST_chranibnd,"dvdbnd0:/chr/"},
            {CONST_chranibnd_dlc,"chranibnd:/"},
            {CONST_chresd,"dvdbnd0:/chr/"},
            {CONST_chresdpatch,"dvdbnd0:/chr/"},
            {CONST_chrflver,"dvdbnd0:/chr/"},
            {CONST_chrhkx,"dvdbnd0:/chr/"},
            {CONST_chrtpf,"dvdbnd0:/chr/"},
            {CONST_config,"dvdroot:/"},
            {CONST_dbgai,"interroot:/script/ai/"},
            {CONST_dbgscript,"interroot:/script/"},
            {CONST_debug,"game:/"},
            {CONST_dvdroot,"game:/"},
            {CONST_event,!Environment.Instance.DarkSoulsUnpatched ? "dvdbnd2:/event/" : "dvdbnd0:/event/"},
            {CONST_eventpatch,!Environment.Instance.DarkSoulsUnpatched ? "dvdbnd2:/event/" : "dvdbnd0:/event/"},
            {CONST_facegen,"dvdbnd1:/facegen/"},
            {CONST_ffx,"interroot:/sfx/effects/"},
            {CONST_ffxbnd,"dvdbnd0:/sfx/"},
            {CONST_ffxbndpatch,"dvdbnd0:/sfx/"},
            {CONST_ffxdebug,"interroot:/sfx/debug/"},
            {CONST_ffxlua,"interroot:/sfx/lua/"},
            {CONST_ffxmodel,"interroot:/sfx/model/"},
            {CONST_ffxtex,"interroot:/sfx/tex/"},
            {CONST_fmod,"dvdbnd1:/sound/"},
            {CONST_fmod_dlc,"fmod:/"},
            {CONST_font,"dvdbnd1:/font/"},
            {CONST_game,"system:/"},
            {CONST_interroot,"N:/FRPG/data/INTERROOT_win32/"},
            {CONST_item,"dvdbnd0:/item/"},
            {CONST_loadlist,"dvdroot:/testdata/"},
            {CONST_luascript,!Environment.Instance.DarkSoulsUnpatched ? "dvdbnd2:/script/" : "dvdbnd0:/script/"},
            {CONST_luascriptpatch,!Environment.Instance.DarkSoulsUnpatched ? "dvdbnd2:/script/" : "dvdbnd0:/script/"},
            {CONST_map,"dvdbnd0:/map/"},
            {CONST_map_dlc,"map:/"},
            {CONST_mapflver,"dvdbnd0:/map/"},
            {CONST_maphkx,"dvdbnd0:/map/"},
            {CONST_mappatch,"dvdbnd0:/map/"},
            {CONST_maptpf,"dvdbnd0:/map/"},
            {CONST_maptpf_dlc,"maptpf:/"},
            {CONST_material,"dvdroot:/testdata/"},
            {CONST_menu,"dvdbnd1:/menu/"},
            {CONST_menuesd,"dvdbnd1:/menu/"},
            {CONST_menuesd_dlc,"menuesd:/"},
            {CONST_menutex_dlc,"menutexture:/"},
            {CONST_menutexpatch,"dvdbnd1:/menu/"},
            {CONST_menutexture,"dvdbnd1:/menu/"},
            {CONST_model,"dvdroot:/testdata/"},
            {CONST_moveu,"dvdroot:/moveu/"},
            {CONST_movjp,"dvdroot:/movjp/"},
            {CONST_movna,"dvdroot:/movna/"},
            {CONST_movww,"dvdroot:/movww/"},
            {CONST_msb,"dvdbnd0:/map/mapstudio/"},
            {CONST_msg,!Environment.Instance.DarkSoulsUnpatched ? "dvdbnd3:/msg/" : "dvdbnd1:/msg/"},
            {CONST_msgpatch,!Environment.Instance.DarkSoulsUnpatched ? "dvdbnd3:/msg/" : "dvdbnd1:/msg/"},
            {CONST_mtd,"dvdbnd1:/mtd/"},
            {CONST_mtd_dlc,"mtd:/"},
            {CONST_navimesh,"dvdbnd0:/map/"},
            {CONST_obj,"dvdbnd1:/obj/"},
            {CONST_objanibnd,"dvdbnd1:/obj/"},
            {CONST_objflver,"dvdbnd1:/obj/"},
            {CONST_objhkx,"dvdbnd1:/obj/"},
            {CONST_objtpf,"dvdbnd1:/obj/"},
            {CONST_other,"dvdbnd1:/other/"},
            {CONST_other_dlc,"other:/"},
            {CONST_param,!Environment.Instance.DarkSoulsUnpatched ? "dvdbnd3:/param/" : "dvdbnd1:/param/"},
            {CONST_paramdef,!Environment.Instance.DarkSoulsUnpatched ? "dvdbnd3:/paramdef/" : "dvdbnd1:/paramdef/"},
            {CONST_parampatch,!Environment.Instance.DarkSoulsUnpatched ? "dvdbnd3:/param/" : "dvdbnd1:/param/"},
            {CONST_parts,"dvdbnd1:/parts/"},
            {CONST_remo,"dvdbnd0:/remo/"},
            {CONST_remobnd_dlc,"remo:/"},
            {CONST_replay,"capture:/Replay/"},
            {CONST_shader,"dvdbnd1:/shader/"},
            {CONST_sndchr,"dvdbnd1:/sound/"},
            {CONST_sndchr_dlc,"sndchr:/"},
            {CONST_sndmap,"dvdbnd1:/sound/"},
            {CONST_sndmap_dlc,"sndmap:/"},
            {CONST_sndremo,"dvdbnd1:/sound/"},
            {CONST_sndremo_dlc,"sndremo:/"},
            {CONST_sound,"dvdbnd1:/sound/"},
            {CONST_sound_dlc,"sound:/"},
            {CONST_talkscript,!Environment.Instance.DarkSoulsUnpatched ? "dvdbnd2:/script/talk/" : "dvdbnd0:/script/talk/"},
            {CONST_talkscriptpatch,!Environment.Instance.DarkSoulsUnpatched ? "dvdbnd2:/script/talk/" : "dvdbnd0:/script/talk/"},
            {CONST_texture,"dvdroot:/testdata/"},
        };

        /// <summary>
        /// Returns the resolved path and sets rootArchiveNumber from the innermost call, the one
        /// that reaches a drive outside the table; every outer call just passes that out value
        /// through. Example: Lookup("chrflver") finds the key with no colon, resolves
        /// "dvdbnd0:/chr/" to "/chr/" with archive 0, and replaces the whole key, giving "/chr/"
        /// and 0.
        /// </summary>
        public static string Lookup( string str, out int rootArchiveNumber ) {

            // Only the first colon splits off the key, so any later colon stays in the rest; with
            // no colon, the whole string is taken as the key.
            int index = str.IndexOf( ':' );
            string key = ( index == -1 ) ? str : str.Substring( 0, index );

            // Keys match whole and case-sensitively, so "CHR:/x" falls to the switch below.
            // Example: "cap_scrshot" becomes "capture:/screenshot/", whose "capture:/" becomes
            // "/FRPG/data/CAPTURE/", giving "/FRPG/data/CAPTURE/screenshot/" with archive -1.
            if ( _lookupTable.ContainsKey( key ) ) {
                if ( str.Contains( ":" ) ) { // If it's a table key and a drive, replace the key plus the : and forward slash.
                    // Example: "dvdroot:/movjp/a" swaps "dvdroot:/" for Lookup("game:/"), which
                    // goes through system:/ to the data directory with archive -1, giving the data
                    // directory plus "movjp/a". The key must be followed by ":/". For "chr:x"
                    // nothing matches, so the string comes back unchanged, though
                    // rootArchiveNumber is still set to 0.
                    return str.Replace( key + ":/", Lookup( _lookupTable[key], out rootArchiveNumber ) );
                } else { // If it's just a table key, replace it.
                    // A bare key with no colon, such as "param", is swapped for its fully resolved
                    // value.
                    return str.Replace( key, Lookup( _lookupTable[key], out rootArchiveNumber ) );
                }
            } else { // Not one of our keys: work out the archive and strip the drive.
                // Only the four dvdbnd drives name a root archive. Any other drive gives -1, such
                // as N in the capture and interroot values, or the empty drive before the data
                // directory.
                switch ( key ) {
                    case "dvdbnd0":
                        rootArchiveNumber = 0;
                        break;
                    case "dvdbnd1":
                        rootArchiveNumber = 1;
                        break;
                    case "dvdbnd2":
                        rootArchiveNumber = 2;
                        break;
                    case "dvdbnd3":
                        rootArchiveNumber = 3;
                        break;
                    default:
                        rootArchiveNumber = -1;
                        break;
                }

                // With no colon, IndexOf gives -1, so Remove(0, 0) returns the string unchanged.
                // For "N:/FRPG/data/CAPTURE/" it drops "N:" and leaves "/FRPG/data/CAPTURE/".
                return str.Remove( 0, str.IndexOf( ':' ) + 1 ); // Remove the drive (if it has one) plus the :
            }
        }
    }
}
