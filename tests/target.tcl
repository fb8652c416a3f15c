# 貼り付け先（テスト用）：ネコクリップとは別の X のアプリ。マウスの下に出し、中身が変わるたびに 1 行で書き出す
wm geometry . 400x300+100+100
text .t
pack .t
focus .t
bind .t <<Modified>> {
  if {[.t edit modified]} {
    puts [string map {\n |} [.t get 1.0 end-1c]]
    flush stdout
    .t edit modified 0
  }
}
update
puts ready
flush stdout
