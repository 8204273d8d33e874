NB. stand-in profile for the RenvoRio engine stand-in (stubs/j/j.c), not the engine's profile: opens the session window
wd 'pc ijx closeok;xywh 0 0 300 200;cc e editijx ws_hscroll ws_vscroll es_nohidesel rightmove bottommove;setfont e "DejaVu Sans Mono" 12;pas 0 0;pgroup jijx;pshow'
