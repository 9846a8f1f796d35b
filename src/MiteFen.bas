Attribute VB_Name = "MiteFen"
' VBA add-in (MiteFen.xlam): the macros the shortcut keys run, calling back into the add-in.
Option Explicit

Private manager As Object

' Called by the add-in at startup with itself
Public Sub MiteFenInit(Optional obj As Object = Nothing)
    Set manager = obj
End Sub

Public Sub MiteFenGoBack()
    If Not manager Is Nothing Then
        manager.GoBack
    End If
End Sub

Public Sub MiteFenPrecedents()
    If Not manager Is Nothing Then
        manager.ExplorePrecedents
    End If
End Sub

Public Sub MiteFenDependents()
    If Not manager Is Nothing Then
        manager.ExploreDependents
    End If
End Sub

Public Sub MiteFenFormulaMap()
    If Not manager Is Nothing Then
        manager.FormulaMap
    End If
End Sub
