/*
 * Turns text keys into interface strings in five languages, and maps option values stored in a
 * fixed canonical form (the German wording) to localized labels. Translate picks the requested
 * language table, falls back to German and then to the key itself, and then fills {name}
 * placeholders. Choices and ChoiceLabel look up an option group in OptionGroups, pair each
 * canonical value with its text key, and pass that key through Translate. Screens can therefore
 * show localized labels while code keeps comparing the language-independent canonical string. Both
 * tables are built once in the static initializer and are only read by the code shown here.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiViCo.Services;

/// <summary>
/// Stateless lookup helper: every member is static and reads only the two dictionaries below, so
/// any method can be called at any time without setup.
/// </summary>
public static class Localization
{
    /// <summary>
    /// Language codes offered for selection, in display order, with German first. Each code here
    /// has a matching table in Text, so Translate falls back at the language level only for codes
    /// outside this list. Adding a code here without adding a table makes that language show German
    /// text.
    /// </summary>
    public static readonly string[] Languages = { "de", "en", "fr", "es", "it" };

    /// <summary>
    /// Outer key is the language code and inner key is the text key; both dictionaries compare
    /// ordinal and case-insensitive, so "DE" and "Title" also match. The German table is the
    /// fallback for unknown languages and for keys missing in another language, so a new key should
    /// at least be added under "de". Braced names such as {index}, {total}, {file}, {count},
    /// {files}, {crop} and {saved} are filled by Translate by name, not by position. Every
    /// translation must keep the same placeholder names; a name that no caller passes stays in the
    /// text literally.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Text = new(StringComparer.OrdinalIgnoreCase)
    {
        ["de"] = new(StringComparer.OrdinalIgnoreCase)
        {
            ["title"] = "Lorveza's MiViCo v5.2.6", ["language"] = "Sprache", ["theme"] = "Design", ["files"] = "Dateien", ["folder"] = "Ordner", ["clear"] = "Leeren", ["analyze_files_audio"] = "Analyse der Dateien", ["audio_analysis_running"] = "Audio-Analyse: {index} / {total} – {file}", ["audio_analysis_done"] = "Audio-Analyse fertig: {count} Tonspur(en) in {files} Datei(en) gefunden.", ["audio_analysis_none"] = "Audio-Analyse fertig: keine Tonspuren gefunden.", ["audio_analysis_error"] = "Fehler bei der Audio-Analyse. Details stehen im Log.", ["audio_manual_needs_analysis"] = "Für die manuelle Tonspurauswahl bitte zuerst ‘Analyse der Dateien’ ausführen.", ["audio_manual_none"] = "Bitte mindestens eine Tonspur per Häkchen auswählen.", ["codec"] = "Codec", ["cq"] = "CQ", ["preset"] = "Preset", ["format"] = "Format", ["scale"] = "Skalierung", ["shrink_only"] = "Nur verkleinern", ["width_short"] = "B:", ["height_short"] = "H:",
            ["crop"] = "Ränder/Crop — Auto pro Datei", ["crop_hint"] = "Auto-Crop analysiert jede Datei separat.", ["analyze_selected"] = "Ausgewählte Datei analysieren",
            ["audio"] = "Audio", ["audio_tracks"] = "Tonspuren:",
            ["audio_manual_hint"] = "Bitte zuerst 'Analyse der Dateien' ausführen. Danach können die gewünschten Tonspuren hier per Häkchen ausgewählt werden.",
            ["subtitles"] = "Untertitel",
            ["output"] = "Ausgabe", ["choose_output"] = "Zielordner wählen", ["network_local"] = "Netzwerk lokal",
            ["current_file"] = "Aktuelle Datei", ["total"] = "Gesamt", ["start"] = "Start", ["stop"] = "Stop", ["ready"] = "Bereit", ["stopping"] = "Stoppe...", ["finished"] = "Fertig", ["fps"] = "FPS", ["time"] = "Zeit", ["eta"] = "ETA", ["total_eta"] = "Gesamt-ETA", ["saved"] = "Gespart", ["failed"] = "Fehler", ["no_files"] = "Bitte zuerst Dateien hinzufügen.", ["analyzing_files"] = "Analysiere Dateien: {index} / {total} – {file}", ["crop_analysis_running"] = "Crop-Analyse läuft...", ["crop_selected_found"] = "Ausgewählte Datei: crop={crop}", ["crop_found"] = "Crop erkannt: {crop}", ["crop_selected_none"] = "Ausgewählte Datei: kein Crop erkannt", ["crop_none"] = "Kein Crop erkannt",
            ["done_title"] = "Alles erledigt", ["done_errors"] = "Alles erledigt – mit Fehlern.", ["done_success"] = "Alles erledigt – ohne Fehler.", ["failed_count"] = "Fehlgeschlagen: {count} Datei(en)", ["space_saved"] = "Gesamtersparnis: {saved}", ["done_error_note"] = "Nach OK bleiben nur die fehlerhaften Dateien in der Liste stehen.\nDas Logfile wird geöffnet.",
            ["current"] = "Aktuell", ["retry"] = "Erneuter Versuch", ["error_file"] = "Fehler bei Datei", ["current_crop"] = "Aktuelle Datei: crop={crop}", ["current_no_crop"] = "Aktuelle Datei: kein Crop",
            ["scale_original"] = "Original", ["scale_4k"] = "4K / 2160p", ["scale_1080"] = "1080p", ["scale_720"] = "720p", ["scale_480"] = "480p", ["scale_custom"] = "Benutzerdefiniert",
            ["crop_none_choice"] = "Keine", ["crop_auto_choice"] = "Automatisch pro Datei", ["crop_manual_choice"] = "Manuell",
            ["audio_copy_choice"] = "Kopieren", ["audio_aac_choice"] = "AAC konvertieren",
            ["tracks_preferred_choice"] = "Automatisch (bevorzugte Sprache)", ["tracks_all_choice"] = "Alle Tonspuren", ["tracks_manual_choice"] = "Manuell auswählen",
            ["subtitle_remove_choice"] = "Entfernen", ["subtitle_copy_choice"] = "Kopieren", ["subtitle_de_choice"] = "Nur Deutsch",
            ["output_same_choice"] = "Neben Original", ["output_folder_choice"] = "Fester Zielordner",
            ["theme_light_choice"] = "Hell", ["theme_dark_choice"] = "Dunkel",
            ["crop_label"] = "crop=", ["aac_label"] = "AAC:", ["crop_analysis_file"] = "Crop-Analyse: {file}"
        },
        ["en"] = new(StringComparer.OrdinalIgnoreCase)
        {
            ["title"] = "Lorveza's MiViCo v5.2.6", ["language"] = "Language", ["theme"] = "Theme", ["files"] = "Files", ["folder"] = "Folder", ["clear"] = "Clear", ["analyze_files_audio"] = "Analyze files", ["audio_analysis_running"] = "Audio analysis: {index} / {total} – {file}", ["audio_analysis_done"] = "Audio analysis complete: {count} track(s) found in {files} file(s).", ["audio_analysis_none"] = "Audio analysis complete: no audio tracks found.", ["audio_analysis_error"] = "Audio analysis failed. See the log for details.", ["audio_manual_needs_analysis"] = "For manual audio selection, run ‘Analyze files’ first.", ["audio_manual_none"] = "Select at least one audio track.", ["codec"] = "Codec", ["cq"] = "CQ", ["preset"] = "Preset", ["format"] = "Format", ["scale"] = "Scaling", ["shrink_only"] = "Shrink only", ["width_short"] = "W:", ["height_short"] = "H:",
            ["crop"] = "Crop — auto per file", ["crop_hint"] = "Auto-crop analyzes each file separately.", ["analyze_selected"] = "Analyze selected file",
            ["audio"] = "Audio", ["audio_tracks"] = "Audio tracks:",
            ["audio_manual_hint"] = "Please run 'Analyze files' first. Then select the desired audio tracks here using the checkboxes.",
            ["subtitles"] = "Subtitles",
            ["output"] = "Output", ["choose_output"] = "Choose output folder", ["network_local"] = "Network local temp",
            ["current_file"] = "Current file", ["total"] = "Total", ["start"] = "Start", ["stop"] = "Stop", ["ready"] = "Ready", ["stopping"] = "Stopping...", ["finished"] = "Finished", ["fps"] = "FPS", ["time"] = "Time", ["eta"] = "ETA", ["total_eta"] = "Total ETA", ["saved"] = "Saved", ["failed"] = "Failed", ["no_files"] = "Please add files first.", ["analyzing_files"] = "Analyzing files: {index} / {total} – {file}", ["crop_analysis_running"] = "Crop analysis running...", ["crop_selected_found"] = "Selected file: crop={crop}", ["crop_found"] = "Crop detected: {crop}", ["crop_selected_none"] = "Selected file: no crop detected", ["crop_none"] = "No crop detected",
            ["done_title"] = "All done", ["done_errors"] = "All done – with errors.", ["done_success"] = "All done – no errors.", ["failed_count"] = "Failed: {count} file(s)", ["space_saved"] = "Total saved: {saved}", ["done_error_note"] = "After OK, only failed files remain in the list.\nThe log file will be opened.",
            ["current"] = "Current", ["retry"] = "Retry", ["error_file"] = "Error in file", ["current_crop"] = "Current file: crop={crop}", ["current_no_crop"] = "Current file: no crop",
            ["scale_original"] = "Original", ["scale_4k"] = "4K / 2160p", ["scale_1080"] = "1080p", ["scale_720"] = "720p", ["scale_480"] = "480p", ["scale_custom"] = "Custom",
            ["crop_none_choice"] = "None", ["crop_auto_choice"] = "Automatic per file", ["crop_manual_choice"] = "Manual",
            ["audio_copy_choice"] = "Copy", ["audio_aac_choice"] = "Convert to AAC",
            ["tracks_preferred_choice"] = "Automatic (preferred language)", ["tracks_all_choice"] = "All audio tracks", ["tracks_manual_choice"] = "Select manually",
            ["subtitle_remove_choice"] = "Remove", ["subtitle_copy_choice"] = "Copy", ["subtitle_de_choice"] = "German only",
            ["output_same_choice"] = "Next to original", ["output_folder_choice"] = "Fixed output folder",
            ["theme_light_choice"] = "Light", ["theme_dark_choice"] = "Dark",
            ["crop_label"] = "crop=", ["aac_label"] = "AAC:", ["crop_analysis_file"] = "Crop analysis: {file}"
        },
        ["fr"] = new(StringComparer.OrdinalIgnoreCase)
        {
            ["title"] = "Lorveza's MiViCo v5.2.6", ["language"] = "Langue", ["theme"] = "Thème", ["files"] = "Fichiers", ["folder"] = "Dossier", ["clear"] = "Vider", ["analyze_files_audio"] = "Analyser les fichiers", ["audio_analysis_running"] = "Analyse audio : {index} / {total} – {file}", ["audio_analysis_done"] = "Analyse audio terminée : {count} piste(s) trouvée(s) dans {files} fichier(s).", ["audio_analysis_none"] = "Analyse audio terminée : aucune piste audio trouvée.", ["audio_analysis_error"] = "Erreur pendant l’analyse audio. Voir le journal.", ["audio_manual_needs_analysis"] = "Pour la sélection manuelle, lancez d’abord ‘Analyser les fichiers’.", ["audio_manual_none"] = "Sélectionnez au moins une piste audio.", ["codec"] = "Codec", ["cq"] = "CQ", ["preset"] = "Préréglage", ["format"] = "Format", ["scale"] = "Mise à l'échelle", ["shrink_only"] = "Réduire seulement", ["width_short"] = "L:", ["height_short"] = "H:",
            ["crop"] = "Recadrage — auto par fichier", ["crop_hint"] = "Le recadrage auto analyse chaque fichier séparément.", ["analyze_selected"] = "Analyser le fichier sélectionné",
            ["audio"] = "Audio", ["audio_tracks"] = "Pistes audio:",
            ["audio_manual_hint"] = "Veuillez d'abord lancer l'analyse des fichiers. Vous pourrez ensuite sélectionner ici les pistes audio souhaitées.",
            ["subtitles"] = "Sous-titres",
            ["output"] = "Sortie", ["choose_output"] = "Choisir le dossier", ["network_local"] = "Réseau en local",
            ["current_file"] = "Fichier actuel", ["total"] = "Total", ["start"] = "Démarrer", ["stop"] = "Arrêter", ["ready"] = "Prêt", ["stopping"] = "Arrêt...", ["finished"] = "Terminé", ["fps"] = "FPS", ["time"] = "Temps", ["eta"] = "ETA", ["total_eta"] = "ETA total", ["saved"] = "Économisé", ["failed"] = "Erreurs", ["no_files"] = "Veuillez d'abord ajouter des fichiers.", ["analyzing_files"] = "Analyse des fichiers : {index} / {total} – {file}", ["crop_analysis_running"] = "Analyse du recadrage...", ["crop_selected_found"] = "Fichier sélectionné : crop={crop}", ["crop_found"] = "Recadrage détecté : {crop}", ["crop_selected_none"] = "Fichier sélectionné : aucun recadrage détecté", ["crop_none"] = "Aucun recadrage détecté",
            ["done_title"] = "Terminé", ["done_errors"] = "Terminé – avec erreurs.", ["done_success"] = "Terminé – sans erreur.", ["failed_count"] = "Échecs : {count} fichier(s)", ["space_saved"] = "Espace économisé : {saved}", ["done_error_note"] = "Après OK, seuls les fichiers en erreur restent dans la liste.\nLe journal sera ouvert.",
            ["current"] = "Actuel", ["retry"] = "Nouvel essai", ["error_file"] = "Erreur fichier", ["current_crop"] = "Fichier actuel : crop={crop}", ["current_no_crop"] = "Fichier actuel : aucun crop",
            ["scale_original"] = "Original", ["scale_4k"] = "4K / 2160p", ["scale_1080"] = "1080p", ["scale_720"] = "720p", ["scale_480"] = "480p", ["scale_custom"] = "Personnalisé",
            ["crop_none_choice"] = "Aucun", ["crop_auto_choice"] = "Automatique par fichier", ["crop_manual_choice"] = "Manuel",
            ["audio_copy_choice"] = "Copier", ["audio_aac_choice"] = "Convertir en AAC",
            ["tracks_preferred_choice"] = "Automatique (langue préférée)", ["tracks_all_choice"] = "Toutes les pistes audio", ["tracks_manual_choice"] = "Sélection manuelle",
            ["subtitle_remove_choice"] = "Supprimer", ["subtitle_copy_choice"] = "Copier", ["subtitle_de_choice"] = "Allemand seulement",
            ["output_same_choice"] = "À côté de l’original", ["output_folder_choice"] = "Dossier de sortie fixe",
            ["theme_light_choice"] = "Clair", ["theme_dark_choice"] = "Sombre",
            ["crop_label"] = "recadrage=", ["aac_label"] = "AAC :", ["crop_analysis_file"] = "Analyse du recadrage : {file}"
        },
        ["es"] = new(StringComparer.OrdinalIgnoreCase)
        {
            ["title"] = "Lorveza's MiViCo v5.2.6", ["language"] = "Idioma", ["theme"] = "Tema", ["files"] = "Archivos", ["folder"] = "Carpeta", ["clear"] = "Limpiar", ["analyze_files_audio"] = "Analizar archivos", ["audio_analysis_running"] = "Análisis de audio: {index} / {total} – {file}", ["audio_analysis_done"] = "Análisis de audio terminado: {count} pista(s) en {files} archivo(s).", ["audio_analysis_none"] = "Análisis de audio terminado: no se encontraron pistas.", ["audio_analysis_error"] = "Error en el análisis de audio. Consulte el registro.", ["audio_manual_needs_analysis"] = "Para la selección manual, ejecute primero ‘Analizar archivos’.", ["audio_manual_none"] = "Seleccione al menos una pista de audio.", ["codec"] = "Códec", ["cq"] = "CQ", ["preset"] = "Preset", ["format"] = "Formato", ["scale"] = "Escalado", ["shrink_only"] = "Solo reducir", ["width_short"] = "An:", ["height_short"] = "Al:",
            ["crop"] = "Recorte — auto por archivo", ["crop_hint"] = "Auto-crop analiza cada archivo por separado.", ["analyze_selected"] = "Analizar archivo seleccionado",
            ["audio"] = "Audio", ["audio_tracks"] = "Pistas audio:",
            ["audio_manual_hint"] = "Primero ejecute el análisis de archivos. Después podrá seleccionar aquí las pistas de audio deseadas.",
            ["subtitles"] = "Subtítulos",
            ["output"] = "Salida", ["choose_output"] = "Elegir carpeta", ["network_local"] = "Red en local",
            ["current_file"] = "Archivo actual", ["total"] = "Total", ["start"] = "Iniciar", ["stop"] = "Detener", ["ready"] = "Listo", ["stopping"] = "Deteniendo...", ["finished"] = "Terminado", ["fps"] = "FPS", ["time"] = "Tiempo", ["eta"] = "ETA", ["total_eta"] = "ETA total", ["saved"] = "Ahorrado", ["failed"] = "Errores", ["no_files"] = "Primero añade archivos.", ["analyzing_files"] = "Analizando archivos: {index} / {total} – {file}", ["crop_analysis_running"] = "Analizando recorte...", ["crop_selected_found"] = "Archivo seleccionado: crop={crop}", ["crop_found"] = "Recorte detectado: {crop}", ["crop_selected_none"] = "Archivo seleccionado: no se detectó recorte", ["crop_none"] = "No se detectó recorte",
            ["done_title"] = "Todo terminado", ["done_errors"] = "Todo terminado – con errores.", ["done_success"] = "Todo terminado – sin errores.", ["failed_count"] = "Fallidos: {count} archivo(s)", ["space_saved"] = "Ahorro total: {saved}", ["done_error_note"] = "Después de OK, solo quedarán los archivos fallidos.\nSe abrirá el log.",
            ["current"] = "Actual", ["retry"] = "Reintento", ["error_file"] = "Error en archivo", ["current_crop"] = "Archivo actual: crop={crop}", ["current_no_crop"] = "Archivo actual: sin crop",
            ["scale_original"] = "Original", ["scale_4k"] = "4K / 2160p", ["scale_1080"] = "1080p", ["scale_720"] = "720p", ["scale_480"] = "480p", ["scale_custom"] = "Personalizado",
            ["crop_none_choice"] = "Ninguno", ["crop_auto_choice"] = "Automático por archivo", ["crop_manual_choice"] = "Manual",
            ["audio_copy_choice"] = "Copiar", ["audio_aac_choice"] = "Convertir a AAC",
            ["tracks_preferred_choice"] = "Automático (idioma preferido)", ["tracks_all_choice"] = "Todas las pistas de audio", ["tracks_manual_choice"] = "Selección manual",
            ["subtitle_remove_choice"] = "Eliminar", ["subtitle_copy_choice"] = "Copiar", ["subtitle_de_choice"] = "Solo alemán",
            ["output_same_choice"] = "Junto al original", ["output_folder_choice"] = "Carpeta de salida fija",
            ["theme_light_choice"] = "Claro", ["theme_dark_choice"] = "Oscuro",
            ["crop_label"] = "recorte=", ["aac_label"] = "AAC:", ["crop_analysis_file"] = "Análisis de recorte: {file}"
        },
        ["it"] = new(StringComparer.OrdinalIgnoreCase)
        {
            ["title"] = "Lorveza's MiViCo v5.2.6", ["language"] = "Lingua", ["theme"] = "Tema", ["files"] = "File", ["folder"] = "Cartella", ["clear"] = "Svuota", ["analyze_files_audio"] = "Analizza file", ["audio_analysis_running"] = "Analisi audio: {index} / {total} – {file}", ["audio_analysis_done"] = "Analisi audio completata: {count} traccia/e in {files} file.", ["audio_analysis_none"] = "Analisi audio completata: nessuna traccia trovata.", ["audio_analysis_error"] = "Errore durante l’analisi audio. Vedere il log.", ["audio_manual_needs_analysis"] = "Per la selezione manuale, eseguire prima ‘Analizza file’.", ["audio_manual_none"] = "Selezionare almeno una traccia audio.", ["codec"] = "Codec", ["cq"] = "CQ", ["preset"] = "Preset", ["format"] = "Formato", ["scale"] = "Ridimensionamento", ["shrink_only"] = "Solo ridurre", ["width_short"] = "L:", ["height_short"] = "A:",
            ["crop"] = "Ritaglio — auto per file", ["crop_hint"] = "Auto-crop analizza ogni file separatamente.", ["analyze_selected"] = "Analizza file selezionato",
            ["audio"] = "Audio", ["audio_tracks"] = "Tracce audio:",
            ["audio_manual_hint"] = "Eseguire prima l'analisi dei file. Successivamente sarà possibile selezionare qui le tracce audio desiderate.",
            ["subtitles"] = "Sottotitoli",
            ["output"] = "Output", ["choose_output"] = "Scegli cartella", ["network_local"] = "Rete in locale",
            ["current_file"] = "File corrente", ["total"] = "Totale", ["start"] = "Avvia", ["stop"] = "Stop", ["ready"] = "Pronto", ["stopping"] = "Arresto...", ["finished"] = "Finito", ["fps"] = "FPS", ["time"] = "Tempo", ["eta"] = "ETA", ["total_eta"] = "ETA totale", ["saved"] = "Risparmiato", ["failed"] = "Errori", ["no_files"] = "Aggiungi prima dei file.", ["analyzing_files"] = "Analisi file: {index} / {total} – {file}", ["crop_analysis_running"] = "Analisi ritaglio...", ["crop_selected_found"] = "File selezionato: crop={crop}", ["crop_found"] = "Ritaglio rilevato: {crop}", ["crop_selected_none"] = "File selezionato: nessun ritaglio rilevato", ["crop_none"] = "Nessun ritaglio rilevato",
            ["done_title"] = "Tutto finito", ["done_errors"] = "Tutto finito – con errori.", ["done_success"] = "Tutto finito – senza errori.", ["failed_count"] = "Falliti: {count} file", ["space_saved"] = "Risparmio totale: {saved}", ["done_error_note"] = "Dopo OK, rimarranno solo i file falliti.\nIl log verrà aperto.",
            ["current"] = "Attuale", ["retry"] = "Riprova", ["error_file"] = "Errore nel file", ["current_crop"] = "File corrente: crop={crop}", ["current_no_crop"] = "File corrente: nessun crop",
            ["scale_original"] = "Originale", ["scale_4k"] = "4K / 2160p", ["scale_1080"] = "1080p", ["scale_720"] = "720p", ["scale_480"] = "480p", ["scale_custom"] = "Personalizzato",
            ["crop_none_choice"] = "Nessuno", ["crop_auto_choice"] = "Automatico per file", ["crop_manual_choice"] = "Manuale",
            ["audio_copy_choice"] = "Copia", ["audio_aac_choice"] = "Converti in AAC",
            ["tracks_preferred_choice"] = "Automatico (lingua preferita)", ["tracks_all_choice"] = "Tutte le tracce audio", ["tracks_manual_choice"] = "Seleziona manualmente",
            ["subtitle_remove_choice"] = "Rimuovi", ["subtitle_copy_choice"] = "Copia", ["subtitle_de_choice"] = "Solo tedesco",
            ["output_same_choice"] = "Accanto all’originale", ["output_folder_choice"] = "Cartella di output fissa",
            ["theme_light_choice"] = "Chiaro", ["theme_dark_choice"] = "Scuro",
            ["crop_label"] = "ritaglio=", ["aac_label"] = "AAC:", ["crop_analysis_file"] = "Analisi ritaglio: {file}"
        }
    };

    /// <summary>
    /// Maps a group name to its ordered list of (Canonical, Key) pairs. Canonical is the value the
    /// rest of the program stores and compares, and Key names an entry in Text. The array order is
    /// the order Choices returns. Group names match case-insensitively, but canonical values are
    /// later compared exactly. A canonical value is not always the same as the German label of its
    /// key. For example, "Bevorzugte Sprache" maps to tracks_preferred_choice, whose German text is
    /// "Automatisch (bevorzugte Sprache)". A stored value must therefore match the Canonical
    /// column, not the displayed text.
    /// </summary>
    private static readonly Dictionary<string, (string Canonical, string Key)[]> OptionGroups = new(StringComparer.OrdinalIgnoreCase)
    {
        ["theme"] = new[] { ("Hell", "theme_light_choice"), ("Dunkel", "theme_dark_choice") },
        ["scale"] = new[] { ("Original", "scale_original"), ("4K / 2160p", "scale_4k"), ("1080p", "scale_1080"), ("720p", "scale_720"), ("480p", "scale_480"), ("Benutzerdefiniert", "scale_custom") },
        ["crop"] = new[] { ("Keine", "crop_none_choice"), ("Automatisch pro Datei", "crop_auto_choice"), ("Manuell", "crop_manual_choice") },
        ["audio_mode"] = new[] { ("Kopieren", "audio_copy_choice"), ("AAC konvertieren", "audio_aac_choice") },
        ["audio_tracks"] = new[] { ("Bevorzugte Sprache", "tracks_preferred_choice"), ("Alle Tonspuren", "tracks_all_choice"), ("Manuell auswählen", "tracks_manual_choice") },
        ["subtitle"] = new[] { ("Entfernen", "subtitle_remove_choice"), ("Kopieren", "subtitle_copy_choice"), ("Nur Deutsch", "subtitle_de_choice") },
        ["output_mode"] = new[] { ("Neben Original", "output_same_choice"), ("Fester Zielordner", "output_folder_choice") }
    };

    /// <summary>
    /// Returns the localized text for key with placeholders filled from values. For example,
    /// Translate("en", "failed_count", ("count", 3)) gives "Failed: 3 file(s)". Translate("xx",
    /// "ready") gives "Bereit", because an unknown language uses German. Translate("en",
    /// "no_such_key") returns "no_such_key" itself. A null lang or key makes the dictionary lookup
    /// throw ArgumentNullException.
    /// </summary>
    public static string Translate(string lang, string key, params (string Name, object Value)[] values)
    {
        // Resolution chain: take the table for lang, or the German table if lang is unknown; look
        // up key there; if it is missing, look it up in German; if it is still missing, use the
        // key as the text. When lang is unknown, the first and second lookups both hit the German
        // table, which gives the same result.
        var value = (Text.TryGetValue(lang, out var d) ? d : Text["de"]).TryGetValue(key, out var v) ? v : Text["de"].TryGetValue(key, out var fallback) ? fallback : key;
        // Each placeholder is replaced in the result of the previous replacement, using an exact,
        // case-sensitive match. A null Value inserts an empty string. Other values use their
        // ToString, so numbers follow the current culture. Order matters when an inserted value
        // itself contains braces. For example, if ("file", "a{total}") comes before ("total", 5),
        // the file name is shown as "a5". If a name is passed twice, the first value wins, because
        // the placeholder is already gone by the time the second one is processed.
        foreach (var item in values) value = value.Replace("{" + item.Name + "}", item.Value?.ToString() ?? string.Empty, StringComparison.Ordinal);
        // A text without placeholders, or with no values passed, is returned as resolved.
        return value;
    }

    /// <summary>
    /// One selectable option: Canonical is the value to store or compare, and Label is the text to
    /// show in the current language. Record equality compares both fields, so the same option built
    /// for two languages gives two unequal items.
    /// </summary>
    public sealed record ChoiceItem(string Canonical, string Label)
    {
        /// <summary>
        /// Returns Label so that controls showing items through ToString display localized text,
        /// while code reads Canonical from the selected item.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// Builds a new array on every call, in the order given in OptionGroups, with each label
    /// translated through Translate. For example, Choices("en", "theme") yields ("Hell", "Light")
    /// and ("Dunkel", "Dark"). An unknown group makes the indexer throw KeyNotFoundException. An
    /// unknown language gives German labels, through Translate's fallback.
    /// </summary>
    public static IReadOnlyList<ChoiceItem> Choices(string lang, string group) =>
        OptionGroups[group].Select(x => new ChoiceItem(x.Canonical, Translate(lang, x.Key))).ToArray();

    /// <summary>
    /// Finds the display label for a stored canonical value. For example, ChoiceLabel("fr", "crop",
    /// "Manuell") returns "Manuel". The group must exist, because the indexer throws for an unknown
    /// group.
    /// </summary>
    public static string ChoiceLabel(string lang, string group, string canonical)
    {
        // Linear search with an exact, case-sensitive string comparison, so "manuell" does not
        // match "Manuell"; the first matching entry wins.
        foreach (var item in OptionGroups[group])
            if (item.Canonical == canonical) return Translate(lang, item.Key);
        // A value not listed in the group is returned as stored instead of throwing, so it still
        // appears, untranslated.
        return canonical;
    }
}
