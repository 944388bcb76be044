
//This is the only place where these informations shall be changed 

namespace Talmevio
{
    // Zentrale Datei für AssemblyVersion, AssemblyTitle und weitere Versionsinformationen
    internal static class FtdiCommunicationAssemblyInfo
    {
        #region AssemblyVersion

        // Wir verwenden 3 Versionsangaben
        // Major    Minor    Build
        // Jedes Assembly hat eine feste AssemblyVersion (aktuell 2.2.8.1), welche nie verändert
        // werden darf, da alle Assemblies sonst zu anpassen sind, wegen der Referenzen (und wir hätten
        // bei jeder Änderung bei uns im Bereich C#! auch wiederum Dateien zu ändern). Falls es
        // erforderlich ist, dass eine neue Version zwingend erforderlich ist, dann muss eine
        // neue Library entstehen, welche neue Referenzen hat. Dann hätten wir beispielsweise
        // eine Version 2.2 mit neuen Referenzen
        // Nun aber das Wichtige zur Version an sich
        // Das Prüfen ist immer so aufgebaut, dass die neuere Version größer ist, als die alte Version
        // Zum Beispiel 1.3.11 ist immer größer, als 1.3.10 oder älter
        // Major-Versionen change, wenn sich dieselbe Software dahingehend ändern, dass Syntax/Wortwahl
        // geändert wird. Die API wird somit geändert und der neue Source ist somit auch inkompatible mit
        // den älteren Versionen, oder dass Inhalte der Kommunikationen geändert werden, wo dann wiederum
        // die Kommunikation komplett anders ist. Das sind also KRITISCHE ÄNDERUNGEN
        // Stelle 2 change, wenn neue Features hinzugekommen sind. Diese sind mit einer älteren
        // Version kompatible. Bei einer niedrigeren Version darf der SW-Teil einfach gestartet werden.
        // (es kann natürlich sein, dass neue Prozessen (DFIs verwendet werden), die in einer
        // neueren Version sind und in diesem Fall/ Feature dann halt leider nicht zur Verfügung
        // stehen)
        // Stelle 3 change, wenn die Versionen keine oben genannte Änderungen haben, sondern nur
        // kleine Fehler korrigiert wurden .
        // Das darf manchmal zu Fehler führen, ist aber auch so vorgesehen, so dass wir hier bewusst
        // einen Teil vernachlässigen, wobei wir uns aber dann im Bereich der branchenfremden komplizierten
        // Fehlern handeln, so dass es bis jetzt auch noch nie passiert ist. Meist sind dann
        // andere Fehler wesentlich das Problem (zum Beispiel Plug'n Play, KeineArbeitsberechtigung)
        // Bei Stelle 3 jedenfalls braucht die neue Softwre nicht lauffähig gemacht werden,
        // es genügt den älteren Software-Var zu belassen. Das sind also NICHT KRITISCHE ÄNDERUNGEN

        internal const string AssemblyFileVersion = "2.2.8.1";

        #endregion

        #region AssemblyTitle

        // AssemblyTitel beinhalten die Infos zu Produkte
        // Grund das wir abfragen in den MeasurementHandling, die die Assemblies enthalten, ob
        // nun auch ein bekanntes Assembly geladen wird. Falls diese Abfrage geändert werden muss,
        // dann wird es MESSY

        internal const string AssemblyTitle = "FtdiCommunication";

        #endregion

        #region AssemblyDescription

        // Die Descripion hat keine Besonderheiten zu verzeichnen und ist frei wählbar

        internal const string AssemblyDescription = AssemblyTitle + " - Module";

        #endregion 

        #region AssemblyCompany

        // Hier beschreiben wir die Eigentümer der Software

        internal const string AssemblyCompany = "Talmevio Technologies GmbH";

        #endregion 

        #region AssemblyProduct

        // Das Produkt ist hier immer mit Library beschrieben. Dazu ist April 2018 diese
        // Information nur informativ und sonst ohne weitere Berücksichtigunge, relevant dazu
        // wichtig ist die AssemblyTitle

        internal const string AssemblyProduct = AssemblyTitle + " - Library";

        #endregion  

        #region AssemblyCopyright

        internal const string AssemblyCopyright = "Copyright ©  " + "2026";
        #endregion

        #region InformationRelatedTo_AssemblyTitle

        // Assemblies mit einem Projekt, das sind SEHR VIE .dlls.
        internal const string VisuPressHumanAssemblyName = "VisuPress - Human";
        internal const string VisuPressSportSkiAssemblyName = "VisuPress - Sport - Ski";
        internal const string VisuPressSeatMatAssemblyName = "VisuPress - SeatMat";
        internal const string VisuPressCattleAssemblyName = "VisuPress - Cattle";

        #endregion       
    }
}
