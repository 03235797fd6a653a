/// <summary>MaxClamp: ceiling only. MinClamp: floor only. Drive: set the value.</summary>
public enum ConstraintMode
{
    MaxClamp,
    MinClamp,
    Drive
}
