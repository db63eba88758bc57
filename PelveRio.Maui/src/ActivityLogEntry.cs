/*
 * Builds a read-only log entry whose label and three display colours are picked once, in the
 * constructor, from its severity level. No property has a setter, so an entry never changes after
 * it is created.
 */
using System;
using Microsoft.Maui.Graphics;

namespace PelveRio.Maui {

public sealed class ActivityLogEntry {
    public ActivityLogEntry( string message, ActivityLogLevel level ) {
        // Captured once, as local time, when the entry is created rather than when it is shown.
        Timestamp = DateTime.Now;
        Message = message;
        Level = level;

        (string Text, Color IndicatorColor, Color BadgeBackgroundColor, Color MessageColor) style = level switch {
            ActivityLogLevel.Success => ( "SUCCESS", Color.FromArgb( "#187A55" ), Color.FromArgb( "#E8F5EF" ), Color.FromArgb( "#205D47" ) ),
            ActivityLogLevel.Warning => ( "WARNING", Color.FromArgb( "#9A5B13" ), Color.FromArgb( "#FFF4DD" ), Color.FromArgb( "#75420D" ) ),
            ActivityLogLevel.Error => ( "ERROR", Color.FromArgb( "#B42318" ), Color.FromArgb( "#FDECEA" ), Color.FromArgb( "#8F1C14" ) ),
            _ => ( "INFO", Color.FromArgb( "#175CD3" ), Color.FromArgb( "#EAF2FF" ), Color.FromArgb( "#344054" ) )
        };

        // Any level without its own case, including Info or an undefined enum value, gets the INFO
        // label and blue styling.
        LevelText = style.Text;
        IndicatorColor = style.IndicatorColor;
        BadgeBackgroundColor = style.BadgeBackgroundColor;
        MessageColor = style.MessageColor;
    }
    public DateTime Timestamp {
        get;
    }
    /// <summary>
    /// Uses a 24-hour clock with no date, for example 14:05:09.
    /// </summary>
    public string TimestampText => Timestamp.ToString( "HH:mm:ss" );
    public string Message { get; }
    public ActivityLogLevel Level { get; }
    public string LevelText { get; }
    public Color IndicatorColor { get; }
    public Color BadgeBackgroundColor { get; }
    public Color MessageColor { get; }
}

}
