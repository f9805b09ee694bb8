Attribute VB_Name = "CoreInit"
' The ribbon's entry points
Option Explicit

Public Sub StartQuanoDor(Optional ByVal control As Object)
    SendState True
    If SlideShowWindows.Count > 0 Then SendSlide SlideShowWindows(1)
End Sub

Public Sub SetDeviceRole(Optional ByVal control As Object)
    Dim role As String
    role = InputBox("Device role (e.g. Presenter):", "QuanoDor", DeviceRole)
    If role <> "" Then DeviceRole = role
    SendState SlideShowWindows.Count > 0
End Sub
