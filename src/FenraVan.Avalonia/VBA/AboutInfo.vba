Attribute VB_Name = "AboutInfo"
' The add-in's About message
Option Explicit

Public Const AddinVersion As String = "1.0.0"

Public Sub ShowAbout(Optional ByVal control As Object)
    MsgBox "QuanoDor Add In" & vbCrLf & "Version " & AddinVersion, vbInformation, "About QuanoDor"
End Sub
