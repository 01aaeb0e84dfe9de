/*
 * Holds one chart sample (a timestamp, a text key and a number) and raises PropertyChanged with
 * the property's name on every set, even when the new value equals the old one.
 */
using System;
using System.ComponentModel;

public class ChartValues
{
    private DateTime m_ActualKey;
    private string m_Key;
    private double m_Value;

    public DateTime ActualKey
    {
        get { return m_ActualKey; }
        set { m_ActualKey = value; Notify("ActualKey"); }
    }
    public String Key
    {
        get { return m_Key; }
        set { m_Key = value; Notify("Key"); }
    }
    public Double Value
    {
        get { return m_Value; }
        set { m_Value = value; Notify("Value"); }
    }

    #region "INotifyPropertyChanged change notification members"
    /// <summary>
    /// The event fires only when a handler is attached; with none, setters just store the value.
    /// </summary>
    private void Notify(String propertyName) { if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs(propertyName)); } }
    public event PropertyChangedEventHandler PropertyChanged;
    #endregion
}
