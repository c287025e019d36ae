/*
 * Plain data classes for the shipping job. Versandpaket describes one shipping package with its
 * list of Versanddokument entries and an optional serienbrief. The shipping program reads it from
 * stored JSON and uses only its partnernr. serienbrief holds the settings of a form letter, with
 * clsDocValue entries for its field values. The last class holds string attributes that are all
 * empty except a fixed document type. Properties without an initializer stay null after
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Principal;

namespace Model
{
    /// <summary>
    /// Most flags are ints defaulting to 0, but two are strings defaulting to "False", so callers
    /// must compare them as text.
    /// </summary>
    public class serienbrief  
    {
        public int serienbriefnr { get; set; }= 0;
        public string bezeichnung { get; set; }= "";
        public int verantwortlich { get; set; }= 0 ;
        public int postzustellung { get; set; } = 0;
        /// <summary>
        /// DateTime.Now is evaluated per instance at construction, so each new object carries its
        /// own creation time; a deserialized object keeps that time for any date missing from the
        /// JSON.
        /// </summary>
        public DateTime dokumentdatum { get; set; }= DateTime.Now;
        public int zustaendig { get; set; } = 0 ;
        /// <summary>
        /// Unlike most other strings here, filename has no default and starts as null.
        /// </summary>
        public string filename { get; set; }
        public int unterschriftlinks { get; set; } = 0;
        public int unterschriftrechts { get; set; } = 0;
        public string ohne_unterschrift { get; set; } = "False";
        public string faksimile_unterschrfit { get; set; } = "False";
        public int team { get; set; } = 0 ;
        public DateTime archivdatum { get; set; } = DateTime.Now;
        public DateTime termin { get; set; } = DateTime.Now;
        public string bemerkung { get; set; } = "";
        public DateTime erstellt_am { get; set; } = DateTime.Now;
        public DateTime mutiert_am { get; set; } = DateTime.Now;
        public int mutierer { get; set; } = 0;
        public bool aktiv { get; set; } = true;
        public int status { get; set; } = 0;
        public int dokumenttypnr { get; set; } = 0;
        public int windowwidth { get; set; } = 0;
        public int windowheight { get; set; } = 0 ;
        public int treewidth { get; set; } = 0;
        public int fehlerhaft { get; set; } = 0;
        public int inBearbeitung { get; set; } = 0;
        public int erstellt { get; set; } = 0;
        public int gedruckt { get; set; } = 0;
        public int bestaetigt { get; set; } = 0;
        public int ausgeloest { get; set; } = 0;
        public int bldossier { get; set; } = 0;
        public int vertrag { get; set; } = 0 ;
        public int ppfaktura { get; set; } = 0;
        public int officevorlagenr { get; set; } = 0;
        public string VorlageBase64 { get; set; } = "";
        public string img_unterschriftlinks { get; set; } = "";
        public string img_unterschrfitrechts { get; set; } = "";
        public string img_faktura { get; set; } = "";
        public int barcode_height { get; set; } = 0;
        public int barcode_width { get; set; } = 0;
        public int barcode_top { get; set; } = 0;
        public int barcode_left { get; set; } = 0;
        public int barcode_horizontal { get; set; } = 0;
        public string barcode_font { get; set; } = "";
        public string barcode_fontsize { get; set; } = "";
        public string barcode_textposition { get; set; } = "";
        public string barcode_type { get; set; } = "";
        public string barcode_content { get; set; } = "";
        public string barcode_text { get; set; } = "";
        public int toapproval { get; set; } = 0;
        public int approved { get; set; } = 0;
        public int approval1 { get; set; } = 0;
        public int approval2 { get; set; } = 0;
        public int faksimile { get; set; } = 0;
        public int ohneunterschrift { get; set; } = 0;
        /// <summary>
        /// Both collections start as null, so they must be assigned before rows or values are
        /// added.
        /// </summary>
        public DataSet dsempfaenger { get; set; }
        public List<clsDocValue> DocValues { get; set; }
        public string barcode_zusatz { get; set; }
    }
    public class clsDocValue
    {
        /// <summary>
        /// Defaults to 1; the other members start as null.
        /// </summary>
        public int used { get; set; } = 1 ;
        public string TMBeginn { get; set; }
        public string TMEnd { get; set; }
        public string FieldName { get; set; }
        public string Value { get; set; }
    }
    /// <summary>
    /// Deserialized by Newtonsoft.Json from the stored package JSON; property names match JSON keys
    /// case-insensitively by default, and absent keys keep the defaults below.
    /// </summary>
    public class Versandpaket
    {
        public string bezeichnung { get; set; }
        public string PaketNr { get; set; }
        public string Versandoption { get; set; }
        public string GAS { get; set; }
        public string GASAdresse { get; set; }
        public string GASSize { get; set; }
        public string Mitteilung { get; set; } = "";
        public bool verified { get; set; } = false;
        /// <summary>
        /// A non-numeric JSON value here makes deserialization throw a JsonException, which the
        /// shipping program counts as a failed package.
        /// </summary>
        public int partnernr { get; set; } = 0;
        public bool send_onbase_doc { get; set; }
        public string handle { get; set; } = "";
        public string finaldoc { get; set; } = "";
        /// <summary>
        /// Stays null unless the JSON supplies it, independent of the isSerienbrief flag.
        /// </summary>
        public serienbrief sb { get; set; } = null;
        public bool isSerienbrief { get; set; } = false;
        public int protokollid { get; set; } = 0;
        /// <summary>
        /// Null when the JSON has no Dokument key.
        /// </summary>
        public List<Versanddokument> Dokument { get; set; }
        public string bemerkung { get; set; } = "";
    }
    /// <summary>
    /// Has no parameterless constructor, so Newtonsoft.Json builds it through this constructor,
    /// matching parameters to JSON keys by name, and then sets dokument and inteintragnr as
    /// members.
    /// </summary>
    public class Versanddokument
    {
        public string DokumentID { get; set; }
        public string Bezeichnung { get; set; }
        public string Partnernr { get; set; }
        public string dokument { get; set; } = "";
        /// <summary>
        /// A public field, not a property; Newtonsoft.Json still reads and writes it by default.
        /// </summary>
        public int inteintragnr = 0;
        public Versanddokument(string dokumentID, string bezeichnung,  string partnernr)
        {
            DokumentID = dokumentID;
            Bezeichnung = bezeichnung;
            Partnernr = partnernr;
        }
    }
    public class OnBase_Attributes
    {
        /// <summary>
        /// Only this value has a non-empty default; every other attribute starts empty.
        /// </summary>
        public string Dokumenttyp { get; set; } = "TECH Versandstrasse SendDoc";
        public string BPNummer { get; set; } = "";
        public string DocumentHandle { get; set; } = "";
        public string DistributionOption { get; set; } = "";
        public string GASCouvert { get; set; } = "";
        public string Returnaddress { get; set; } = "";
        public string O2ODochandle { get; set; } = "";
        public string Status { get; set; } = "";


    }
}
