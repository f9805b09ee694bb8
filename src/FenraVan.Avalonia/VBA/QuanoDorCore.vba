Attribute VB_Name = "QuanoDorCore"
' Sends the running slide show to QuanoDor Helper on http://localhost:8765
Option Explicit

Public DeviceRole As String

Private Function JsonString(ByVal text As String) As String
    text = Replace(text, "\", "\\")
    text = Replace(text, """", "\""")
    text = Replace(text, vbTab, "\t")
    JsonString = """" & text & """"
End Function

Private Function CurrentRole() As String
    If DeviceRole = "" Then DeviceRole = "None"
    CurrentRole = DeviceRole
End Function

Public Sub PostJson(ByVal path As String, ByVal json As String)
    On Error Resume Next
#If Mac Then
    MacScript "do shell script ""curl -s -X POST -H 'Content-Type: application/json' --data-binary " & _
        Replace(Replace("'" & Replace(json, "'", "'\''") & "'", "\", "\\"), """", "\""") & _
        " http://localhost:8765/" & path & """"
#Else
    Dim http As Object
    Set http = CreateObject("MSXML2.XMLHTTP")
    http.Open "POST", "http://localhost:8765/" & path, False
    http.setRequestHeader "Content-Type", "application/json"
    http.send json
#End If
End Sub

Public Sub SendState(ByVal isActive As Boolean)
    PostJson "vba-state-update", "{""isActive"":" & LCase(CStr(isActive)) & ",""role"":" & JsonString(CurrentRole()) & "}"
End Sub

Private Function NotesHtml(ByVal sld As Slide) As String
    Dim text As String
    On Error Resume Next
    text = sld.NotesPage.Shapes.Placeholders(2).TextFrame.TextRange.Text
    text = Replace(Replace(Replace(text, "&", "&amp;"), "<", "&lt;"), ">", "&gt;")
    text = Replace(Replace(Replace(text, vbCrLf, "<br>"), vbCr, "<br>"), vbLf, "<br>")
    NotesHtml = text
End Function

Private Function ExportSlide(ByVal pres As Presentation, ByVal index As Long, ByVal name As String) As String
    If index < 1 Or index > pres.Slides.Count Then Exit Function
#If Mac Then
    ExportSlide = Environ("TMPDIR") & name & ".png"
#Else
    ExportSlide = Environ("TEMP") & "\" & name & ".png"
#End If
    pres.Slides(index).Export ExportSlide, "PNG"
End Function

Public Sub SendSlide(ByVal wn As SlideShowWindow)
    Dim pres As Presentation, index As Long, stamp As String
    Set pres = wn.Presentation
    index = wn.View.Slide.SlideIndex
    stamp = "quanodor_" & Format(Now, "hhnnss") & "_"
    PostJson "vba-notes-update", "{""slideNumber"":" & index & _
        ",""totalSlides"":" & pres.Slides.Count & _
        ",""notesHTML"":" & JsonString(NotesHtml(wn.View.Slide)) & _
        ",""presentationName"":" & JsonString(pres.Name) & _
        ",""role"":" & JsonString(CurrentRole()) & _
        ",""currentSlideImagePath"":" & JsonString(ExportSlide(pres, index, stamp & "current")) & _
        ",""nextSlideImagePath"":" & JsonString(ExportSlide(pres, index + 1, stamp & "next")) & "}"
End Sub

Public Sub OnSlideShowPageChange(ByVal wn As SlideShowWindow)
    SendSlide wn
End Sub

Public Sub OnSlideShowTerminate(ByVal wn As SlideShowWindow)
    SendState False
End Sub
