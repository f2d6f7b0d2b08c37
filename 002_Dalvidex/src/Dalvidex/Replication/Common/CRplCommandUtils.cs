/*
 * Translates replication command names between their short lowercase wire strings and
 * ReplicationCommandCodes values, in both directions. GetCommandCode runs a linear chain of exact
 * string comparisons and returns the first matching code, falling back to RPLC_UNKNOWN.
 * GetCommandName is the reverse switch, falling back to the string "unknown". The string constants
 * feed both methods, so changing one constant changes what is accepted and what is produced
 * together. Each name checked in GetCommandCode has a matching case in GetCommandName, so it
 * round-trips, e.g. "rhst" → RPLC_RHST → "rhst".
 */
namespace Dalvidex.Replication.Common
{
    // Clase con utilidades que memos definido interesantes para el Rpl.
    public class CRplCommandUtils
    {
        // Constantes que identifican al nombre de los comandos con
        // strings literales.
        //
        public const string RPLC_STR_ALL = "all";
        /// <summary>
        /// GetCommandCode matches these values exactly, so each must stay distinct from the others
        /// and from "unknown". If two constants shared a string, the earlier check would always win
        /// and the later code could never be returned.
        /// </summary>
        public const string RPLC_STR_SPRT = "sprt";
        public const string RPLC_STR_RPERR = "rperr";
        public const string RPLC_STR_SET = "set";
        public const string RPLC_STR_SID = "sid";
        public const string RPLC_STR_SERIAL = "serial";
        public const string RPLC_STR_OLS = "ols";
        public const string RPLC_STR_DTS = "dts";
        public const string RPLC_STR_RTS = "rts";
        public const string RPLC_STR_RRS = "rrs";
        public const string RPLC_STR_RROK = "rrok";
        public const string RPLC_STR_RROKEX = "rrokex";
        public const string RPLC_STR_RHST = "rhst";
        public const string RPLC_STR_TMR = "tmr";
        public const string RPLC_STR_FHASH = "fhash";
        public const string RPLC_STR_FTS = "fts";
        public const string RPLC_STR_BTS = "bts";
        public const string RPLC_STR_FCAN = "fcan";
        public const string RPLC_STR_FRST = "frst";
        public const string RPLC_STR_VER = "ver";
        /// <summary>
        /// The constant named LOGON carries the wire string "strt". GetCommandCode maps "strt" to
        /// RPLC_LOGON and GetCommandName maps it back. A literal "logon" matches no constant and
        /// ends as RPLC_UNKNOWN.
        /// </summary>
        public const string RPLC_STR_LOGON = "strt";
        public const string RPLC_STR_FCON = "fcon";
        public const string RPLC_STR_BRS = "brs";
        public const string RPLC_STR_BROK = "brok";
        public const string RPLC_STR_FHOLD = "fhold";
        public const string RPLC_STR_RRSB = "rrsb";
        public const string RPLC_STR_RRBOK = "rrbok";
        public const string RPLC_STR_ADDCLI = "addcli";
        public const string RPLC_STR_CFMCLI = "cfmcli";
        public const string RPLC_STR_SETPM = "setpm";
        public const string RPLC_STR_INVCLI = "invcli";
        public const string RPLC_STR_MGCLI = "mgcli";
        public const string RPLC_STR_RVLCLI = "rvlcli";
        public const string RPLC_STR_RTSB = "rtsb";
        public const string RPLC_STR_GETPM = "getpm";
        public const string RPLC_STR_SRHST = "srhst";
        public const string RPLC_STR_QUERY = "query";
        public const string RPLC_STR_IDENT = "ident";
        public const string RPLC_STR_LUD = "lud";
        public const string RPLC_STR_QRYLIC = "qrylic";
        public const string RPLC_STR_GETCERT = "getcert";

        // Comando sin nombre.
        public const string RPLC_STR_UNKNOWN = "unknown";

        // Coger el código con el nombre del comando.
        public static ReplicationCommandCodes GetCommandCode(string CmdName)
        {
            // Mirar nombre por nombre.
            if (CmdName == RPLC_STR_ALL)
                return ReplicationCommandCodes.RPLC_ALL;

            // String == is an ordinal, case-sensitive comparison, so "SPRT" or "sprt " with a
            // trailing space match nothing and end at RPLC_UNKNOWN. A null CmdName compares
            // unequal to every constant and also yields RPLC_UNKNOWN instead of throwing.
            if (CmdName == RPLC_STR_SPRT)
                return ReplicationCommandCodes.RPLC_SPRT;

            if (CmdName == RPLC_STR_RPERR)
                return ReplicationCommandCodes.RPLC_RPERR;

            if (CmdName == RPLC_STR_SET)
                return ReplicationCommandCodes.RPLC_SET;

            if (CmdName == RPLC_STR_SID)
                return ReplicationCommandCodes.RPLC_SID;

            if (CmdName == RPLC_STR_SERIAL)
                return ReplicationCommandCodes.RPLC_SERIAL;

            if (CmdName == RPLC_STR_OLS)
                return ReplicationCommandCodes.RPLC_OLS;

            if (CmdName == RPLC_STR_DTS)
                return ReplicationCommandCodes.RPLC_DTS;

            if (CmdName == RPLC_STR_RTS)
                return ReplicationCommandCodes.RPLC_RTS;

            if (CmdName == RPLC_STR_RRS)
                return ReplicationCommandCodes.RPLC_RRS;

            // "rrok" is a prefix of "rrokex", but matching compares whole strings, so "rrokex"
            // passes this check and is caught by the next one. The order of the checks only
            // affects how many comparisons run, not which code comes back.
            if (CmdName == RPLC_STR_RROK)
                return ReplicationCommandCodes.RPLC_RROK;

            if (CmdName == RPLC_STR_RROKEX)
                return ReplicationCommandCodes.RPLC_RROKEX;

            if (CmdName == RPLC_STR_RHST)
                return ReplicationCommandCodes.RPLC_RHST;

            if (CmdName == RPLC_STR_TMR)
                return ReplicationCommandCodes.RPLC_TMR;

            if (CmdName == RPLC_STR_FHASH)
                return ReplicationCommandCodes.RPLC_FHASH;

            if (CmdName == RPLC_STR_FTS)
                return ReplicationCommandCodes.RPLC_FTS;

            if (CmdName == RPLC_STR_BTS)
                return ReplicationCommandCodes.RPLC_BTS;

            if (CmdName == RPLC_STR_FCAN)
                return ReplicationCommandCodes.RPLC_FCAN;

            if (CmdName == RPLC_STR_FRST)
                return ReplicationCommandCodes.RPLC_FRST;

            if (CmdName == RPLC_STR_VER)
                return ReplicationCommandCodes.RPLC_VER;

            if (CmdName == RPLC_STR_LOGON)
                return ReplicationCommandCodes.RPLC_LOGON;

            if (CmdName == RPLC_STR_FCON)
                return ReplicationCommandCodes.RPLC_FCON;

            if (CmdName == RPLC_STR_BRS)
                return ReplicationCommandCodes.RPLC_BRS;

            if (CmdName == RPLC_STR_BROK)
                return ReplicationCommandCodes.RPLC_BROK;

            if (CmdName == RPLC_STR_FHOLD)
                return ReplicationCommandCodes.RPLC_FHOLD;

            // "rrsb" and "rrbok" start with the same letters as "rrs" and "rrok" but are separate
            // whole names, each with its own code.
            if (CmdName == RPLC_STR_RRSB)
                return ReplicationCommandCodes.RPLC_RRSB;

            if (CmdName == RPLC_STR_RRBOK)
                return ReplicationCommandCodes.RPLC_RRBOK;

            if (CmdName == RPLC_STR_ADDCLI)
                return ReplicationCommandCodes.RPLC_ADDCLI;

            if (CmdName == RPLC_STR_CFMCLI)
                return ReplicationCommandCodes.RPLC_CFMCLI;

            // "setpm" and "getpm" differ by one character and resolve to separate codes:
            // RPLC_SETPM here and RPLC_GETPM further down.
            if (CmdName == RPLC_STR_SETPM)
                return ReplicationCommandCodes.RPLC_SETPM;

            if (CmdName == RPLC_STR_INVCLI)
                return ReplicationCommandCodes.RPLC_INVCLI;

            if (CmdName == RPLC_STR_MGCLI)
                return ReplicationCommandCodes.RPLC_MGCLI;

            if (CmdName == RPLC_STR_RVLCLI)
                return ReplicationCommandCodes.RPLC_RVLCLI;

            if (CmdName == RPLC_STR_RTSB)
                return ReplicationCommandCodes.RPLC_RTSB;

            if (CmdName == RPLC_STR_GETPM)
                return ReplicationCommandCodes.RPLC_GETPM;

            if (CmdName == RPLC_STR_SRHST)
                return ReplicationCommandCodes.RPLC_SRHST;

            if (CmdName == RPLC_STR_QUERY)
                return ReplicationCommandCodes.RPLC_QUERY;

            if (CmdName == RPLC_STR_IDENT)
                return ReplicationCommandCodes.RPLC_IDENT;

            if (CmdName == RPLC_STR_LUD)
                return ReplicationCommandCodes.RPLC_LUD;

            if (CmdName == RPLC_STR_QRYLIC)
                return ReplicationCommandCodes.RPLC_QRYLIC;

            // Reached when no check above matched. This covers null, empty strings, different
            // casing, padded names and any name without its own check. No exception is raised, so
            // callers that must reject input have to compare the result against RPLC_UNKNOWN.
            return ReplicationCommandCodes.RPLC_UNKNOWN;
        }

        // Obtener el comando a partir del enumerador.
        public static string GetCommandName(ReplicationCommandCodes cmd)
        {
            // Mirar todas las soluciones...
            switch (cmd)
            {
                // Each case returns the same constant that GetCommandCode tests for that code, so
                // the two methods stay inverse to each other. A code added to one method needs a
                // matching entry in the other to round-trip.
                case ReplicationCommandCodes.RPLC_ALL:
                    return RPLC_STR_ALL;
                case ReplicationCommandCodes.RPLC_SPRT:
                    return RPLC_STR_SPRT;
                case ReplicationCommandCodes.RPLC_RPERR:
                    return RPLC_STR_RPERR;
                case ReplicationCommandCodes.RPLC_SET:
                    return RPLC_STR_SET;
                case ReplicationCommandCodes.RPLC_SID:
                    return RPLC_STR_SID;
                case ReplicationCommandCodes.RPLC_SERIAL:
                    return RPLC_STR_SERIAL;
                case ReplicationCommandCodes.RPLC_OLS:
                    return RPLC_STR_OLS;
                case ReplicationCommandCodes.RPLC_DTS:
                    return RPLC_STR_DTS;
                case ReplicationCommandCodes.RPLC_RTS:
                    return RPLC_STR_RTS;
                case ReplicationCommandCodes.RPLC_RRS:
                    return RPLC_STR_RRS;
                case ReplicationCommandCodes.RPLC_RROK:
                    return RPLC_STR_RROK;
                case ReplicationCommandCodes.RPLC_RROKEX:
                    return RPLC_STR_RROKEX;
                case ReplicationCommandCodes.RPLC_RHST:
                    return RPLC_STR_RHST;
                case ReplicationCommandCodes.RPLC_TMR:
                    return RPLC_STR_TMR;
                case ReplicationCommandCodes.RPLC_FHASH:
                    return RPLC_STR_FHASH;
                case ReplicationCommandCodes.RPLC_FTS:
                    return RPLC_STR_FTS;
                case ReplicationCommandCodes.RPLC_BTS:
                    return RPLC_STR_BTS;
                case ReplicationCommandCodes.RPLC_FCAN:
                    return RPLC_STR_FCAN;
                case ReplicationCommandCodes.RPLC_FRST:
                    return RPLC_STR_FRST;
                case ReplicationCommandCodes.RPLC_VER:
                    return RPLC_STR_VER;
                // RPLC_LOGON goes out on the wire as "strt", not as its enum name.
                case ReplicationCommandCodes.RPLC_LOGON:
                    return RPLC_STR_LOGON;
                case ReplicationCommandCodes.RPLC_FCON:
                    return RPLC_STR_FCON;
                case ReplicationCommandCodes.RPLC_BRS:
                    return RPLC_STR_BRS;
                case ReplicationCommandCodes.RPLC_BROK:
                    return RPLC_STR_BROK;
                case ReplicationCommandCodes.RPLC_FHOLD:
                    return RPLC_STR_FHOLD;
                case ReplicationCommandCodes.RPLC_RRSB:
                    return RPLC_STR_RRSB;
                case ReplicationCommandCodes.RPLC_RRBOK:
                    return RPLC_STR_RRBOK;
                case ReplicationCommandCodes.RPLC_ADDCLI:
                    return RPLC_STR_ADDCLI;
                case ReplicationCommandCodes.RPLC_CFMCLI:
                    return RPLC_STR_CFMCLI;
                case ReplicationCommandCodes.RPLC_SETPM:
                    return RPLC_STR_SETPM;
                case ReplicationCommandCodes.RPLC_INVCLI:
                    return RPLC_STR_INVCLI;
                case ReplicationCommandCodes.RPLC_MGCLI:
                    return RPLC_STR_MGCLI;
                case ReplicationCommandCodes.RPLC_RVLCLI:
                    return RPLC_STR_RVLCLI;
                case ReplicationCommandCodes.RPLC_RTSB:
                    return RPLC_STR_RTSB;
                case ReplicationCommandCodes.RPLC_GETPM:
                    return RPLC_STR_GETPM;
                case ReplicationCommandCodes.RPLC_SRHST:
                    return RPLC_STR_SRHST;
                case ReplicationCommandCodes.RPLC_QUERY:
                    return RPLC_STR_QUERY;
                case ReplicationCommandCodes.RPLC_IDENT:
                    return RPLC_STR_IDENT;
                case ReplicationCommandCodes.RPLC_LUD:
                    return RPLC_STR_LUD;
                case ReplicationCommandCodes.RPLC_QRYLIC:
                    return RPLC_STR_QRYLIC;
            }

            // Reached for RPLC_UNKNOWN, which has no case, and for any integer cast to
            // ReplicationCommandCodes that matches no case. Feeding "unknown" back into
            // GetCommandCode matches no check and returns RPLC_UNKNOWN, so the unknown value
            // round-trips as well.
            return RPLC_STR_UNKNOWN;
        }
    }
}
