/*
 * Wraps one post-processing model on the camera, reached by reflection from CameraEffects' private
 * m_postProcessing through its profile to the field named in the constructor. Begin must succeed
 * before Original, Fresh or Write are used; it records the model's settings and enabled flag.
 * Write installs new settings and forces the model on. Restore writes the record back and clears
 * it, so the next Begin takes a fresh snapshot. The static Set and Get read and write fields of a
 * settings box by name.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TelveTra
{
    // One post-processing model on the camera, reached by reflection. Its
    // settings and enabled state are saved before any override and put back
    // exactly by Restore.
    internal sealed class PPModel
    {
        private readonly string m_field; // bloom, chromaticAberration, vignette
        private object m_model;
        private PropertyInfo m_enabled;
        private PropertyInfo m_settings;
        /// <summary>
        /// True from a successful Begin until Restore; it guards against re-snapshotting and gates
        /// IsEnabledNow and Restore.
        /// </summary>
        private bool m_saved;
        private bool m_origEnabled;
        private object m_origSettings;

        internal string Note = "not used yet";

        internal PPModel(string field) { m_field = field; }

        internal bool Saved { get { return m_saved; } }

        private static readonly FieldInfo s_pp = AccessTools.Field(typeof(CameraEffects), "m_postProcessing");

        // the model's own settings box, and a read of its enabled state
        internal bool Begin(CameraEffects ce)
        {
            // A repeated Begin keeps the first snapshot, so overridden values are never recorded
            // as the originals.
            if (m_saved) return true;
            try
            {
                // Each reflection step passes null along, so any missing link ends with en or st
                // null; Note is set and false is returned.
                object pp = ce != null && s_pp != null ? s_pp.GetValue(ce) : null;
                FieldInfo profileField = pp != null ? pp.GetType().GetField("profile") : null;
                object profile = profileField != null ? profileField.GetValue(pp) : null;
                FieldInfo modelField = profile != null ? profile.GetType().GetField(m_field) : null;
                object model = modelField != null ? modelField.GetValue(profile) : null;
                PropertyInfo en = model != null ? model.GetType().GetProperty("enabled") : null;
                PropertyInfo st = model != null ? model.GetType().GetProperty("settings") : null;
                if (en == null || st == null)
                {
                    Note = "the camera has no PostProcessing " + m_field;
                    return false;
                }
                m_model = model;
                m_enabled = en;
                m_settings = st;
                m_origEnabled = (bool)en.GetValue(model, null);
                m_origSettings = st.GetValue(model, null);
                m_saved = true;
                Note = "PostProcessing " + m_field + " (was " + (m_origEnabled ? "on" : "off") + ")";
                return true;
            }
            catch (System.Exception e)
            {
                Note = "PostProcessing " + m_field + " unreadable: " + e.Message;
                return false;
            }
        }

        internal object Original { get { return m_origSettings; } }
        internal bool OriginalEnabled { get { return m_origEnabled; } }
        /// <summary>
        /// Reads the model's current settings; meaningful only after a successful Begin.
        /// </summary>
        internal object Fresh() { return m_settings.GetValue(m_model, null); }
        internal void Write(object box)
        {
            m_settings.SetValue(m_model, box, null);
            // Write always turns the model on, whatever its original state.
            m_enabled.SetValue(m_model, true, null);
        }
        /// <summary>
        /// Returns false with no snapshot, without touching reflection.
        /// </summary>
        internal bool IsEnabledNow() { return m_saved && (bool)m_enabled.GetValue(m_model, null); }

        // exact restore
        internal void Restore()
        {
            if (!m_saved) return;
            try
            {
                m_settings.SetValue(m_model, m_origSettings, null);
                m_enabled.SetValue(m_model, m_origEnabled, null);
            }
            catch (System.Exception e) { PrireTo.Quiet.Once("Drinks: restore " + m_field, e); }
            m_saved = false;
            m_model = null;
        }

        // set or get a field of a settings box by name
        internal static void Set(object box, string name, object value)
        {
            FieldInfo f = box != null ? box.GetType().GetField(name) : null;
            if (f == null) return;
            if (f.FieldType.IsEnum)
            {
                // Enum fields also accept plain numbers: a non-enum value goes through
                // Enum.ToObject, so 1 becomes the member whose value is 1. An unknown field name
                // is ignored.
                if (value == null || !value.GetType().IsEnum)
                    value = System.Enum.ToObject(f.FieldType, value);
            }
            f.SetValue(box, value);
        }

        internal static object Get(object box, string name)
        {
            FieldInfo f = box != null ? box.GetType().GetField(name) : null;
            // Returns null when the box is null or has no field of that name.
            return f != null ? f.GetValue(box) : null;
        }
    }
}
