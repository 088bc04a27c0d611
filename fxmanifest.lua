fx_version 'cerulean'
game 'gta5'

client_script 'KiloImmersiveTackle.net.dll'
server_script 'Tackle_server.net.dll'

files {
    'config.json',
    'Newtonsoft.Json.dll'
}
